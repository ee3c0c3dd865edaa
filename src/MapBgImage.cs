using UnityEngine;

/// <summary>
/// The map's background: a texture placed at an offset, turned, and scrolled sideways at a speed
/// given in texture pixels a second.
/// </summary>
public class MapBgImage : MonoBehaviour
{
    // The renderer is looked up on use, as in MapImage: the object may not have woken yet.
    private int m_speed = 0;

    void Update()
    {
        Material material = GetComponent<Renderer>().material;
        if (m_speed == 0 || material.mainTexture == null)
            return;

        Vector2 offset = material.mainTextureOffset;
        offset.x = (offset.x + m_speed * Time.deltaTime / material.mainTexture.width) % 1f;
        material.mainTextureOffset = offset;
    }

    public void SetImage(Texture2D texture, Vector2 offset, int speed, int rot)
    {
        transform.localPosition = new Vector3(offset.x, offset.y, transform.localPosition.z);
        transform.localEulerAngles = new Vector3(0, 0, rot);
        Material material = GetComponent<Renderer>().material;
        material.mainTexture = texture;
        material.mainTextureOffset = Vector2.zero;
        m_speed = speed;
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
