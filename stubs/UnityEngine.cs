// Stand-in for UnityEngine.Color: the colour of a BoneMenu element; nothing is drawn.
namespace UnityEngine;

public readonly record struct Color(float r, float g, float b)
{
    /// <summary>
    /// Unity's Color.yellow is (1, 0.92, 0.016) with alpha, unlike this.
    /// </summary>
    public static readonly Color white = new(1, 1, 1), gray = new(.5f, .5f, .5f), yellow = new(1, 1, 0), red = new(1, 0, 0);
}
