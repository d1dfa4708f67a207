// Blank effect: camera-facing billboards and their tails. Declarations only; the XNA stand-in draws no pixels.
texture EmitMap : EmitMap;
technique BillboardAlphaTestZFill { pass P0 { } }
technique BillboardAlphaTestZFillRot { pass P0 { } }
technique BillboardTailAlphaTestZFill { pass P0 { } }
technique BillboardTranslucent { pass P0 { } }
technique BillboardTranslucentRot { pass P0 { } }
technique BillboardTailTranslucent { pass P0 { } }
technique BillboardTranslucentAdd { pass P0 { } }
technique BillboardTranslucentAddRot { pass P0 { } }
technique BillboardTailTranslucentAdd { pass P0 { } }
technique BillboardEmissive { pass P0 { } }
technique BillboardEmissiveRot { pass P0 { } }
technique BillboardTailEmissive { pass P0 { } }
technique BillboardTranslucentSoft { pass P0 { } }
technique BillboardTranslucentRotSoft { pass P0 { } }
technique BillboardTranslucentAddSoft { pass P0 { } }
technique BillboardTranslucentAddRotSoft { pass P0 { } }
technique BillboardEmissiveSoft { pass P0 { } }
technique BillboardEmissiveRotSoft { pass P0 { } }
