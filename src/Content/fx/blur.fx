// Blank effect: the separable Gaussian blur of the reflection buffer. Declarations only; the XNA stand-in draws no pixels.
float4 UVRange : UVRange;
texture Source : Source;
float4 AvgSampleOffsets : AvgSampleOffsets;
float4 AvgSampleWeights : AvgSampleWeights;
technique Blur3 { pass P0 { } }
technique Blur5 { pass P0 { } }
technique Blur7 { pass P0 { } }
