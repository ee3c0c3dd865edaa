using UnityEngine;

/// <summary>
/// One map tile: a quad that shows a texture, or the part of it between the given corner uvs.
/// </summary>
public class MapImage : MonoBehaviour
{
    // Corners in the order MapImageLoader builds them: top left, top right, bottom left, bottom right.
    private static readonly Vector2[] s_wholeTexture = { new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 0), new Vector2(1, 0) };

    // Components are looked up on use: a clone of the hidden template is not awake until shown.
    public void SetImage(Vector3 position, Texture2D texture, Vector2[] uvs)
    {
        transform.position = position;
        GetComponent<Renderer>().material.mainTexture = texture;
        GetComponent<MeshFilter>().mesh.uv = uvs != null ? uvs : s_wholeTexture;
        gameObject.SetActive(true);
    }

    public void UnActive()
    {
        gameObject.SetActive(false);
    }

    public void SetColor(Color color)
    {
        GetComponent<Renderer>().material.color = color;
    }
}
