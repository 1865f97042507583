// Draws each LidarPoint of _PointsBuffer as a camera-facing quad (six vertices per point), faded
// out over the last _FadeDuration seconds of its _PointLifetime. A zeroed slot draws nothing.
Shader "LIDAR/Points"
{
    Properties
    {
        _PointSize ("Point Size", Float) = 0.024
    }
    SubShader
    {
        Tags { "Queue" = "Transparent" "RenderType" = "Transparent" }
        Blend SrcAlpha OneMinusSrcAlpha
        ZWrite Off
        Cull Off

        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #pragma target 4.5
            #include "UnityCG.cginc"

            struct LidarPoint
            {
                float3 position;
                float spawnTime;
                float4 color;
            };

            StructuredBuffer<LidarPoint> _PointsBuffer;
            float _CurrentTime;
            float _PointLifetime;
            float _FadeDuration;
            float _PointSize;

            struct v2f
            {
                float4 pos : SV_POSITION;
                float4 color : COLOR;
            };

            static const float2 Corners[6] =
            {
                float2(-1, -1), float2(1, -1), float2(1, 1),
                float2(-1, -1), float2(1, 1), float2(-1, 1)
            };

            v2f vert(uint vertexId : SV_VertexID, uint instanceId : SV_InstanceID)
            {
                v2f o;
                LidarPoint p = _PointsBuffer[instanceId];
                float age = _CurrentTime - p.spawnTime;
                float fade = saturate((_PointLifetime - age) / max(_FadeDuration, 0.0001));
                bool visible = p.color.a > 0 && age >= 0 && age < _PointLifetime;

                float4 viewPos = mul(UNITY_MATRIX_V, float4(p.position, 1));
                viewPos.xy += Corners[vertexId] * _PointSize;
                o.pos = visible ? mul(UNITY_MATRIX_P, viewPos) : float4(0, 0, 0, 0);
                o.color = float4(p.color.rgb, p.color.a * fade);
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                return i.color;
            }
            ENDCG
        }
    }
}
