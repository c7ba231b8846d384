// Stand-in for Dynamic Bone, a paid Unity component that can't be had here: it holds the settings
// that the DynamicSkins code gives it and simulates nothing.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis { None, X, Y, Z }

    public Transform m_Root;
    public float m_Damping;
    public float m_Elasticity;
    public float m_Stiffness;
    public List<Transform> m_Exclusions;
    public FreezeAxis m_FreezeAxis;
}
