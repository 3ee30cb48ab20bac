// Stand-in for what the host game records of players' developments: the material a piece is built of, and the
// terrain modifier that paints the ground around it paved, dirt or cultivated. Further partial declarations of the
// game stand-in's classes; the values are set on the prefabs, as the game's own prefabs carry them.
using UnityEngine;

public partial class Piece
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble }

    public MaterialType m_materialType;
}

/// <summary>A placed object that reshapes the ground around it; with m_paintCleared it paints it too.</summary>
public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved }

    public bool m_paintCleared = true;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
}
