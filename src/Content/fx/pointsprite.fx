// Blank effect: particles drawn as point sprites. Declarations only; the XNA stand-in draws no pixels.
texture EmitMap : EmitMap;
technique PointSprite { pass P0 { } }
technique PointSpriteRot { pass P0 { } }
technique PointSpriteTranslucent { pass P0 { } }
technique PointSpriteTranslucentRot { pass P0 { } }
technique PointSpriteTranslucentAdd { pass P0 { } }
technique PointSpriteTranslucentAddRot { pass P0 { } }
