// Blank effect: screen-space ambient occlusion. Declarations only; the XNA stand-in draws no pixels.
technique SSAO_Pass0 { pass P0 { } }
