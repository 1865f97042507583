using System.Runtime.InteropServices;
using UnityEngine;

namespace LIDAR;

/// <summary>
/// One dot, 32 bytes: the element of the points buffer, laid out as the points shader reads it.
/// A zeroed slot draws nothing.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct LidarPoint
{
    public Vector3 Position;
    public float SpawnTime;
    public Color Color;
}
