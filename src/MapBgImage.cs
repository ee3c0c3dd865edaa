using UnityEngine;

/// <summary>
/// The map's background: a texture placed at an offset, turned, and scrolled sideways at a speed
/// given in texture pixels a second.
/// </summary>
public class MapBgImage : MonoBehaviour
{
    private Renderer m_renderer;
    private int m_speed = 0;

    void Awake()
    {
        m_renderer = GetComponent<Renderer>();
    }

    void Update()
    {
        Texture texture = m_renderer.material.mainTexture;
        if (m_speed == 0 || texture == null)
            return;

        Vector2 offset = m_renderer.material.mainTextureOffset;
        offset.x = (offset.x + m_speed * Time.deltaTime / texture.width) % 1f;
        m_renderer.material.mainTextureOffset = offset;
    }

    public void SetImage(Texture2D texture, Vector2 offset, int speed, int rot)
    {
        transform.localPosition = new Vector3(offset.x, offset.y, transform.localPosition.z);
        transform.localEulerAngles = new Vector3(0, 0, rot);
        m_renderer.material.mainTexture = texture;
        m_renderer.material.mainTextureOffset = Vector2.zero;
        m_speed = speed;
        gameObject.SetActive(true);
    }

    public void UnActive()
    {
        gameObject.SetActive(false);
    }

    public void SetColor(Color color)
    {
        m_renderer.material.color = color;
    }
}
