/*
 * Holds the boolean state of an element node: progress flags for loading, executing and checking
 * its components and value, plus caching, instance and node-kind markers.
 */
namespace Genesy.Core;

/// <summary>
/// Because this is a mutable struct, setting or clearing flags on a copy taken from a property or a
/// local leaves the stored value unchanged.
/// </summary>
public struct GenesyElementNodeFlags
{
    public bool IsComponentsLoading;
    public bool IsComponentsLoaded;
    public bool IsComponentsExecuted;
    public bool IsComponentsExecuting;
    public bool IsValueLoading;
    public bool IsValueLoaded;
    public bool IsExecuting;
    public bool IsComponentsChecking;
    public bool IsComponentsChecked;
    public bool IsResolverNamesUpdating;
    public bool IsAdopted;
    public bool IsCached;
    public bool IsConstant;
    public bool IsInstanceRegistered;
    public bool IsPreserveChildrenParent;
    public bool IsPreserveParent;
    public bool IsInstanceOnly;
    public bool IsValidInstance;
    public bool IsChildrenDistinct;
    public bool IsContent;
    public bool IsNoValidateCache;
    public bool HasConditionalComponents;
    public bool IsComponentLevelValue;
    public bool IsNodeLevelValue;
    public bool IsTypeDocument;
    public bool IsTypePrototype;
    public bool IsTypeOutputListener;
    public bool IsTypeEnvironment;
    public bool IsString;

    /// <summary>
    /// Resets every flag except IsInstanceRegistered and IsString, which keep their current values.
    /// </summary>
    public void Clear()
    {
        IsComponentsLoading = false;
        IsComponentsLoaded = false;
        IsComponentsExecuted = false;
        IsComponentsExecuting = false;
        IsValueLoading = false;
        IsValueLoaded = false;
        IsExecuting = false;
        HasConditionalComponents = false;
        IsPreserveChildrenParent = false;
        IsPreserveParent = false;
        IsInstanceOnly = false;
        IsValidInstance = false;
        IsAdopted = false;
        IsCached = false;
        IsConstant = false;
        IsComponentLevelValue = false;
        IsNodeLevelValue = false;
        IsTypeDocument = false;
        IsTypePrototype = false;
        IsTypeOutputListener = false;
        IsTypeEnvironment = false;
        IsComponentsChecking = false;
        IsResolverNamesUpdating = false;
        IsChildrenDistinct = false;
        IsContent = false;
        IsNoValidateCache = false;
        IsComponentsChecked = false;
    }
}
