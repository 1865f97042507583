// Replacement shader for the blacked-out camera: every object with a "RenderType" tag is drawn
// plain black, so the level shows only through the lidar dots.
Shader "LIDAR/Blackout"
{
    SubShader
    {
        Tags { "RenderType" = "Opaque" }
        Pass { Color (0, 0, 0, 1) }
    }
    SubShader
    {
        Tags { "RenderType" = "Transparent" }
        Pass { Color (0, 0, 0, 1) }
    }
    SubShader
    {
        Tags { "RenderType" = "TransparentCutout" }
        Pass { Color (0, 0, 0, 1) }
    }
    SubShader
    {
        Tags { "RenderType" = "Background" }
        Pass { Color (0, 0, 0, 1) }
    }
}
