// Blank effect: screen-space ambient occlusion. Declarations only; the XNA stand-in draws no pixels.
texture ScreenDepthMap : ScreenDepthMap;
float4 ScreenDepthFactor : ScreenDepthFactor;
technique SSAO_Pass0 { pass P0 { } }
