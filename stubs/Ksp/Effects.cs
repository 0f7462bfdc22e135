// Stand-in for KSP (not KSP's code): the legacy particle emitter, a plain holder, written from the plug-ins' callers.
using UnityEngine;

public class KSPParticleEmitter : MonoBehaviour
{
    public bool emit;
    public Vector3 localVelocity, rndVelocity;
    public int minEmission, maxEmission;
    public float minSize, maxSize;
}
