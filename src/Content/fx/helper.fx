// Blank effect: the lines of debug helpers such as AABBRenderable. Declarations only; the XNA stand-in draws no pixels.
technique Helper_0 { pass P0 { } }
