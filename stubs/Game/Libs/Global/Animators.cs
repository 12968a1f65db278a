// Stands in for the game's animator abstraction (global IAnimator, AnimatorParameterInfo, AnimatorStateInfoWrapper,
// AnimatorWrapper, and the PlayerAnimatorController's archetype state enum): one interface over engine animators, here
// backed by UnityEngine.Animator.
using UnityEngine;

public interface IAnimator
{
    bool enabled { get; set; }
    float speed { get; set; }
    AnimatorCullingMode cullingMode { get; set; }
    int layerCount { get; }
    int parameterCount { get; }
    AnimatorParameterInfo GetParameter(int index);
    float GetFloat(int id);
    int GetInteger(int id);
    bool GetBool(int id);
    float GetLayerWeight(int layerIndex);
    AnimatorStateInfoWrapper GetCurrentAnimatorStateInfo(int layerIndex);
    AnimatorStateInfoWrapper GetNextAnimatorStateInfo(int layerIndex);
    bool IsInTransition(int layerIndex);
}

public struct AnimatorParameterInfo
{
    public string name;
    public int nameHash;
    public AnimatorControllerParameterType type;
}

public struct AnimatorStateInfoWrapper
{
    public int fullPathHash;
    public int shortNameHash;
    public float normalizedTime;
    public float length;

    /// <summary>
    /// Keeps only four of the engine AnimatorStateInfo's values. Its loop flag, speed, speed
    /// multiplier and tag hash are not carried over.
    /// </summary>
    public AnimatorStateInfoWrapper(AnimatorStateInfo info)
    {
        fullPathHash = info.fullPathHash;
        shortNameHash = info.shortNameHash;
        normalizedTime = info.normalizedTime;
        length = info.length;
    }
}

/// <summary>IAnimator over an engine Animator.</summary>
public class AnimatorWrapper : IAnimator
{
    public AnimatorWrapper(Animator animator)
    {
        Animator = animator;
    }

    public Animator Animator { get; }

    public bool enabled { get => Animator.enabled; set => Animator.enabled = value; }
    public float speed { get => Animator.speed; set => Animator.speed = value; }
    public AnimatorCullingMode cullingMode { get => Animator.cullingMode; set => Animator.cullingMode = value; }
    public int layerCount => Animator.layerCount;
    public int parameterCount => Animator.parameterCount;

    public AnimatorParameterInfo GetParameter(int index)
    {
        AnimatorControllerParameter parameter = Animator.GetParameter(index);
        // Unlike the engine's AnimatorControllerParameter, the result has no default float, int or
        // bool value. Only the name, hash and type come back.
        return new AnimatorParameterInfo { name = parameter.name, nameHash = parameter.nameHash, type = parameter.type };
    }

    public float GetFloat(int id) => Animator.GetFloat(id);
    public int GetInteger(int id) => Animator.GetInteger(id);
    public bool GetBool(int id) => Animator.GetBool(id);
    public float GetLayerWeight(int layerIndex) => Animator.GetLayerWeight(layerIndex);
    public AnimatorStateInfoWrapper GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfoWrapper(Animator.GetCurrentAnimatorStateInfo(layerIndex));
    public AnimatorStateInfoWrapper GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfoWrapper(Animator.GetNextAnimatorStateInfo(layerIndex));
    public bool IsInTransition(int layerIndex) => Animator.IsInTransition(layerIndex);
}

public class PlayerAnimatorController
{
    public enum eArchetypeAnimationState
    {
        None,
    }
}
