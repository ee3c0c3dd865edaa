/*
 * Lua-exported base component whose material operations are all empty virtual methods, so callers
 * can invoke any of them on any subclass, while a subclass such as ModelMaterial overrides only
 * those it supports.
 */
using SLua;
using UnityEngine;

[CustomLuaClass]
public class MaterialBase : MonoBehaviour
{
    public virtual void DoAlpha(float alpha, float time)
    {
        
    }
    
    public virtual void PlayHitFlash()
    {
        
    }

    public virtual void WaterSwitch(int value)
    {
        
    }

    public virtual void EnableKeyword(string key)
    {
        
    }

    public virtual void DisableKeyword(string key)
    {
        
    }

    public virtual void SetInt(string name, int value)
    {
        
    }

    public virtual void SetFloat(string name, float value)
    {
        
    }

    public virtual void SetAlpha(float value)
    {

    }

    public virtual void Clear()
    {
        
    }
}
