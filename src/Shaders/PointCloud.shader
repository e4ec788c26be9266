// Nuage de points COLMAP : un sommet par point, lu dans _PointBuffer (PointData de ColmapLoader),
// dessiné par Graphics.DrawProcedural en MeshTopology.Points.
Shader "Custom/PointCloud"
{
    Properties
    {
        _PointSize ("Point Size", Float) = 0.5
    }
    SubShader
    {
        Tags { "RenderType"="Opaque" }
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #pragma target 4.5
            #include "UnityCG.cginc"

            // Même disposition que ColmapLoader.PointData : position puis couleur (0..1), 24 octets.
            struct PointData { float3 position; float3 color; };

            StructuredBuffer<PointData> _PointBuffer;
            float _PointSize;

            struct v2f
            {
                float4 pos : SV_POSITION;
                float3 color : COLOR0;
                float size : PSIZE; // Taille du point en pixels (ignorée par D3D11, qui dessine 1 pixel)
            };

            v2f vert(uint id : SV_VertexID)
            {
                PointData p = _PointBuffer[id];
                v2f o;
                // Les positions sont déjà en espace monde Unity (Y inversé par le loader).
                o.pos = mul(UNITY_MATRIX_VP, float4(p.position, 1.0));
                o.color = p.color;
                o.size = _PointSize;
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                return fixed4(i.color, 1.0);
            }
            ENDCG
        }
    }
}
