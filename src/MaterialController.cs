/*
 * Applies material changes to the renderers under this object, which are found once in Awake. The
 * All methods change each renderer's material in turn, while SetTexture changes only the first
 * renderer's material.
 */
using SLua;
using UnityEngine;


[CustomLuaClass]
public class MaterialController:MonoBehaviour
{

    /// <summary>
    /// Filled by GetComponentsInChildren, which skips renderers on inactive children; the array is
    /// never refreshed, so renderers activated later are not affected.
    /// </summary>
    private Renderer[] renderers;

    void Awake()
    {
        if (renderers == null)
        {
            renderers =
                this.gameObject
                    .GetComponentsInChildren<Renderer>();

        }
    }

    /// <summary>
    /// Cached from renderers[0].material on the first SetTexture call; reading Renderer.material
    /// gives that renderer its own material instance, so the shared material asset is left
    /// unchanged.
    /// </summary>
    private Material m_material;
    
    public void SetTexture(string name, Texture tex)
    {
        if (renderers == null || renderers.Length == 0)
            return;
        if (m_material == null)
        {
            m_material = renderers[0].material;
        }
        m_material.SetTexture(name, tex);
    }

    public void DoAlpha(float alpha, float time)
    {
        
    }

    public void PlayHitFlash()
    {
        
    }

    public void EnableKeyword(string key)
    {
        
    }

    public void DisableKeyword(string key)
    {
        
    }

    public void SetInt(string name, int value)
    {
        
    }

    public void SetFloat(string name, float value)
    {

    }


    /// <summary>
    /// Going through each renderer's .material gives every renderer its own instance, so the change
    /// does not reach other objects that share the material.
    /// </summary>
    public void EnableAllKeyword(string key)
    {
        if (renderers == null)
            return;
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].material.EnableKeyword(key);
        }
   
    }

    public void DisableAllKeyword(string key)
    {
        if (renderers == null)
            return;
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].material.DisableKeyword(key);
        }
    }

    public void SetAllInt(string name, int value)
    {
        if (renderers == null)
            return;
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].material.SetInt(name, value);
        }
    }

    public void SetAllFloat(string name, float value)
    {
        if (renderers == null)
            return;
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].material.SetFloat(name, value);
        }
    }

    public void Clear()
    {

    }


}
