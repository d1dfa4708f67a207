/*
 * Turns particle-pool render tasks into batched billboard draws. A single instance registers
 * itself with RenderPipeline as the batch renderer for particle-pool tasks. NewTask hands out
 * pooled Task objects that point at a pool's vertex and index arrays, and ClearTaskCache recycles
 * them. Render takes its effect, parameters and blend state from the first task in the array and
 * applies them to every task in it. It then expands each particle into four corner vertices in the
 * shared BillboardUploader buffer, merging small tasks into one draw and splitting large ones
 * across several.
 */
namespace Engine.Scene
{
    using System;
    using System.Xml;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Engine.Base;
    using Engine.Device;

    /// <summary>
    /// Stateful singleton: the effect tables filled in OnInitialize and the task pool are shared by
    /// every caller of Instance.
    /// </summary>
    public class ParticlePoolRenderableCreator : IRenderableCreator, IBatchRenderer
    {
        /// <summary>
        /// Index 0 holds the plain variant and index 1 the variant whose name ends in "Rot"; Render
        /// picks the index from the template's accurateFacing.
        /// </summary>
        private StdEffect[] _eftTranslucent = new StdEffect[2];
        private StdEffect[] _eftTranslucentAdd = new StdEffect[2];
        private StdEffect[] _eftEmissive = new StdEffect[2];
        private StdEffect[] _eftBillboardTranslucent = new StdEffect[2];
        private StdEffect[] _eftBillboardTranslucentAdd = new StdEffect[2];
        private StdEffect[] _eftBillboardEmissive = new StdEffect[2];
        private StdEffect[] _eftBillboardTranslucentSoft = new StdEffect[2];
        private StdEffect[] _eftBillboardTranslucentAddSoft = new StdEffect[2];
        private StdEffect[] _eftBillboardEmissiveSoft = new StdEffect[2];
        /// <summary>
        /// Task objects kept for reuse between frames; entries past _taskOffset keep their objects
        /// but hold no references once cleared.
        /// </summary>
        private Task[] _taskCache = new Task[16];
        /// <summary>
        /// Count of tasks handed out since the last ClearTaskCache, and the index of the next slot
        /// to reuse.
        /// </summary>
        private int _taskOffset;
        /// <summary>
        /// Created by the static initializer, so registration with RenderPipeline happens the first
        /// time the class is used.
        /// </summary>
        private static ParticlePoolRenderableCreator _instance = new ParticlePoolRenderableCreator();

        public static ParticlePoolRenderableCreator Instance =>
            _instance;

        /// <summary>
        /// Registration here is what routes ParticlePool render tasks to Render.
        /// </summary>
        private ParticlePoolRenderableCreator()
        {
            RenderPipeline.RegisterBatchRenderer(RenderTask.RenderType.ParticlePool, this);
        }

        /// <summary>
        /// Returns a new renderable on every call; nothing is pooled here.
        /// </summary>
        public ParticlePoolRenderable Create() => 
            new ParticlePoolRenderable();

        /// <summary>
        /// Loads all eighteen effects by name; any effect that is not loaded at this point stays
        /// null in its table.
        /// </summary>
        public void OnInitialize(DeviceManager devMgr, string root)
        {
            this._eftTranslucent[0] = devMgr.EffectManager.GetEffectByName("PointSpriteTranslucent");
            this._eftTranslucent[1] = devMgr.EffectManager.GetEffectByName("PointSpriteTranslucentRot");
            this._eftTranslucentAdd[0] = devMgr.EffectManager.GetEffectByName("PointSpriteTranslucentAdd");
            this._eftTranslucentAdd[1] = devMgr.EffectManager.GetEffectByName("PointSpriteTranslucentAddRot");
            this._eftEmissive[0] = devMgr.EffectManager.GetEffectByName("PointSprite");
            this._eftEmissive[1] = devMgr.EffectManager.GetEffectByName("PointSpriteRot");
            this._eftBillboardTranslucent[0] = devMgr.EffectManager.GetEffectByName("BillboardTranslucent");
            this._eftBillboardTranslucent[1] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentRot");
            this._eftBillboardTranslucentAdd[0] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentAdd");
            this._eftBillboardTranslucentAdd[1] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentAddRot");
            this._eftBillboardEmissive[0] = devMgr.EffectManager.GetEffectByName("BillboardEmissive");
            this._eftBillboardEmissive[1] = devMgr.EffectManager.GetEffectByName("BillboardEmissiveRot");
            this._eftBillboardTranslucentSoft[0] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentSoft");
            this._eftBillboardTranslucentSoft[1] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentRotSoft");
            this._eftBillboardTranslucentAddSoft[0] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentAddSoft");
            this._eftBillboardTranslucentAddSoft[1] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentAddRotSoft");
            this._eftBillboardEmissiveSoft[0] = devMgr.EffectManager.GetEffectByName("BillboardEmissiveSoft");
            this._eftBillboardEmissiveSoft[1] = devMgr.EffectManager.GetEffectByName("BillboardEmissiveRotSoft");
        }

        public void OnUninitialize()
        {
        }

        public IRenderable Create(string renderableType, ResourceManager resMgr, bool newformat) => 
            null;

        public IRenderable Create(XmlDocument doc, string renderableType, ResourceManager resMgr, bool newformat) => 
            null;

        /// <summary>
        /// Every task in tasks[0..count) is drawn with the effect and blend state chosen from
        /// tasks[0], so the caller must pass only tasks that share that setup.
        /// </summary>
        public void Render(DeviceManager devMgr, RenderTask[] tasks, int count)
        {
            Task task = tasks[0] as Task;
            ParticlePoolTemplateData templateData = task.templateData;
            StdEffect effect = null;
            // Selects slot 1 (the "Rot" effects) when accurateFacing is set, otherwise slot 0.
            int num = templateData.accurateFacing ? 1 : 0;
            // A task with a material takes its effect from the material's effect cache; a task
            // without one uses the billboard effects loaded in OnInitialize.
            if (task.Key.mtl != null)
            {
                // Bit mask of effect features, built up from the global settings and the lighting
                // context, that picks the cached effect variant.
                ulong flags = 0L;
                // Screen refraction needs the global switch on, a refracting material, and render
                // pass type 7.
                bool flag = (devMgr.EffectManager.Global.screenRefractionEnable && task.Key.mtl.IsScreenRefraction) && (task.Key.renderPassType == 7);
                if (devMgr.EffectManager.Global.fogEnable)
                {
                    flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Fog];
                }
                // Only the translucent context is handled; for any other context type the effect
                // stays null and nothing is drawn.
                switch (task.Key.contextType)
                {
                    case Material2.ContextType.CT_TranslucentContext:
                    {
                        Material2.TranslucentLitContext context2 = task.Key.context as Material2.TranslucentLitContext;
                        if ((context2.ambientColors != null) && task.Key.mtl.IsSupportAmbient)
                        {
                            flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.AmbientCube];
                        }
                        if ((context2.stdLightCount > 0) && task.Key.mtl.IsLitable)
                        {
                            // The shadow-map bit is only added inside the lit branch, so a
                            // material that receives shadows but has no lights gets no shadow
                            // variant.
                            if (context2.receiveShadow && task.Key.mtl.IsReceiveShadowEnabled)
                            {
                                flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Shadowmap];
                            }
                            flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SimpleLight];
                        }
                        if (flag)
                        {
                            flags |= EffectCacheManager.Flags[0x20];
                        }
                        EffectCache.EffectWrapper effectWrapper = null;
                        // With no feature bits set, a material that is colored-transmissive, has
                        // no emissive part and does not refract gets no effect wrapper at all, and
                        // the method returns without drawing.
                        if ((flags != 0L) || ((task.Key.mtl.IsContainEmissive || !task.Key.mtl.IsColoredTransmissive) || flag))
                        {
                            effectWrapper = task.Key.mtl.GetEffectWrapper(task.Key.renderPassType, devMgr.EffectCacheManager, flags, devMgr.EffectManager.Global.timeTick);
                        }
                        if (effectWrapper == null)
                        {
                            return;
                        }
                        // The same conditions that set the AmbientCube and SimpleLight bits decide
                        // here which parameters to upload, so the values match the variant the
                        // wrapper was built for.
                        if ((context2.ambientColors != null) && task.Key.mtl.IsSupportAmbient)
                        {
                            com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube(RenderPipeline.acs, context2.ambientColors);
                            effectWrapper.AmbientCube.SetValue(RenderPipeline.acs);
                        }
                        if ((context2.stdLightCount > 0) && task.Key.mtl.IsLitable)
                        {
                            effectWrapper.LightNum.SetValue(context2.stdLightCount);
                            // The light vector and color tables are chosen by count minus one. For
                            // example, with 2 lights, entries 0 and 1 of lightVectors[1] and
                            // lightColors[1] are filled and uploaded.
                            for (int i = 0; i < context2.stdLightCount; i++)
                            {
                                context2.lights[i].GetLightVector(ref RenderPipeline.lightVectors[context2.stdLightCount - 1][i]);
                                context2.lights[i].GetLightColor(ref RenderPipeline.lightColors[context2.stdLightCount - 1][i]);
                                context2.lights[i].GetLightRange(ref RenderPipeline.lightRanges[i].X, ref RenderPipeline.lightRanges[i].Y);
                            }
                            // Near and far light ranges are packed into one Vector4 each, so
                            // entries 0 to 3 of lightRanges are always read whatever the light
                            // count.
                            effectWrapper.LightRangeNear.SetValue(new Vector4(RenderPipeline.lightRanges[0].X, RenderPipeline.lightRanges[1].X, RenderPipeline.lightRanges[2].X, RenderPipeline.lightRanges[3].X));
                            effectWrapper.LightRangeFar.SetValue(new Vector4(RenderPipeline.lightRanges[0].Y, RenderPipeline.lightRanges[1].Y, RenderPipeline.lightRanges[2].Y, RenderPipeline.lightRanges[3].Y));
                            effectWrapper.LightVectors.SetValue(RenderPipeline.lightVectors[context2.stdLightCount - 1]);
                            effectWrapper.LightColors.SetValue(RenderPipeline.lightColors[context2.stdLightCount - 1]);
                        }
                        effect = effectWrapper.effect;
                        break;
                    }
                }
            }
            else if (devMgr.EffectManager.Global.useScreenZ && templateData.softEdge)
            {
                // The soft-edge effects are used only when a screen depth is available
                // (useScreenZ) and the template asks for soft edges.
                switch (templateData.blend)
                {
                    // Translucent, Modulate and Subtract share one effect; they differ only in the
                    // blend state applied further down.
                    case ParticlePoolTemplateData.BlendMode.Translucent:
                    case ParticlePoolTemplateData.BlendMode.Modulate:
                    case ParticlePoolTemplateData.BlendMode.Subtract:
                        effect = this._eftBillboardTranslucentSoft[num];
                        break;

                    case ParticlePoolTemplateData.BlendMode.TranslucentAdd:
                        effect = this._eftBillboardTranslucentAddSoft[num];
                        break;

                    case ParticlePoolTemplateData.BlendMode.Add:
                        effect = this._eftBillboardEmissiveSoft[num];
                        break;
                }
                // lightCol3EP is reused to carry the soft-edge scale and contrast to the shader.
                devMgr.EffectManager.Global.lightCol3EP.SetValue(new Vector4(templateData.softScale, templateData.softContrast, 0f, 0f));
            }
            else
            {
                // If no blend case matches, effect stays null and the draw below is skipped.
                switch (templateData.blend)
                {
                    case ParticlePoolTemplateData.BlendMode.Translucent:
                    case ParticlePoolTemplateData.BlendMode.Modulate:
                    case ParticlePoolTemplateData.BlendMode.Subtract:
                        effect = this._eftBillboardTranslucent[num];
                        break;

                    case ParticlePoolTemplateData.BlendMode.TranslucentAdd:
                        effect = this._eftBillboardTranslucentAdd[num];
                        break;

                    case ParticlePoolTemplateData.BlendMode.Add:
                        effect = this._eftBillboardEmissive[num];
                        break;
                }
            }
            if (effect != null)
            {
                // Packs the sprite-sheet cell size and the center offset. For example, 4 columns
                // and 2 rows give 0.25 and 0.5 in the first two components.
                devMgr.EffectManager.Global.lightCol2EP.SetValue(new Vector4(1f / ((float) templateData.animCols), 1f / ((float) templateData.animRows), templateData.centerOffsetX, templateData.centerOffsetY));
                // Material effects supply their own textures; only the built-in billboard effects
                // get the template texture through the EmitMap semantic, and only if the effect
                // declares it.
                if (task.Key.mtl == null)
                {
                    EffectParameter parameterBySemantic = effect.GetParameterBySemantic("EmitMap");
                    if (parameterBySemantic != null)
                    {
                        parameterBySemantic.SetValue(templateData.texture);
                    }
                }
                devMgr.SetEffect(effect);
                // Applied after SetEffect; this blend state, taken from the first task, holds for
                // every batch drawn below.
                switch (templateData.blend)
                {
                    case ParticlePoolTemplateData.BlendMode.Translucent:
                    case ParticlePoolTemplateData.BlendMode.TranslucentAdd:
                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsTranslucent);
                        break;

                    case ParticlePoolTemplateData.BlendMode.Add:
                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsAdd);
                        break;

                    case ParticlePoolTemplateData.BlendMode.Modulate:
                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsModulate);
                        break;

                    case ParticlePoolTemplateData.BlendMode.Subtract:
                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsSubtract);
                        break;
                }
                // MaxBatchCount is measured in particles; each particle takes four entries in the
                // shared Vertices buffer.
                int maxBatchCount = devMgr.BillboardUploader.MaxBatchCount;
                int num4 = 0;
                BillboardVert[] vertices = devMgr.BillboardUploader.Vertices;
                // Dividing by 2^60 keeps the top four bits of the first task's key, which are
                // passed to the stencil lookup.
                int num5 = (int) (task.Key.longKey / 0x1000000000000000UL);
                // num4 is the first task not yet drawn; each pass of this loop either fully draws
                // one large task or merges a run of smaller ones.
                while (num4 < count)
                {
                    Task task2 = tasks[num4] as Task;
                    int particleCount = task2.particleCount;
                    // A task that fills a whole batch by itself is drawn on its own, in chunks.
                    // For example, with a maximum of 100, 250 particles go out as 100, 100 and 50.
                    if (particleCount >= maxBatchCount)
                    {
                        int num7 = 0;
                        while (particleCount > 0)
                        {
                            int num8 = System.Math.Min(particleCount, maxBatchCount);
                            // In render pass type 9 the stencil reference is set from each task's
                            // own distance before every chunk.
                            if (task.Key.renderPassType == 9)
                            {
                                devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance(task2.Key.dist, false, num5);
                            }
                            // The write position restarts at 0 for each chunk, because Draw
                            // consumes the buffer's contents each time.
                            int num9 = 0;
                            for (int j = 0; j < num8; j++)
                            {
                                // particles lists which entries of aVertices are alive, so num7 +
                                // j walks that list rather than the vertex array.
                                int index = task2.particles[num7 + j];
                                // The two 2D axes are packed into one Vector4 as xAxis.X, xAxis.Y,
                                // yAxis.X, yAxis.Y.
                                Vector4 vector = new Vector4(task2.aVertices[index].xAxis.X, task2.aVertices[index].xAxis.Y, task2.aVertices[index].yAxis.X, task2.aVertices[index].yAxis.Y);
                                // Local-space pools are moved to world space here on the CPU,
                                // using the task's localTM.
                                Vector3 vector2 = !task2.local ? task2.aVertices[index].pos : Vector3.Transform(task2.aVertices[index].pos, task2.localTM);
                                vertices[num9].Position = vector2;
                                vertices[num9].Color = task2.aVertices[index].color;
                                // Every corner shares the particle's position; the first two
                                // components give the corner as (0,0), (0,1), (1,1), (1,0), and
                                // the last two carry the particle's texcoord.
                                vertices[num9].BaseTCOffset = new Vector4(Vector2.Zero, task2.aVertices[index].texcoord.X, task2.aVertices[index].texcoord.Y);
                                vertices[num9].ScreenRot = vector;
                                vertices[num9].Up = task2.aVertices[index].up;
                                vertices[num9].Right = task2.aVertices[index].right;
                                num9++;
                                vertices[num9].Position = vector2;
                                vertices[num9].Color = task2.aVertices[index].color;
                                vertices[num9].BaseTCOffset = new Vector4(Vector2.UnitY, task2.aVertices[index].texcoord.X, task2.aVertices[index].texcoord.Y);
                                vertices[num9].ScreenRot = vector;
                                vertices[num9].Up = task2.aVertices[index].up;
                                vertices[num9].Right = task2.aVertices[index].right;
                                num9++;
                                vertices[num9].Position = vector2;
                                vertices[num9].Color = task2.aVertices[index].color;
                                vertices[num9].BaseTCOffset = new Vector4(Vector2.One, task2.aVertices[index].texcoord.X, task2.aVertices[index].texcoord.Y);
                                vertices[num9].ScreenRot = vector;
                                vertices[num9].Up = task2.aVertices[index].up;
                                vertices[num9].Right = task2.aVertices[index].right;
                                num9++;
                                vertices[num9].Position = vector2;
                                vertices[num9].Color = task2.aVertices[index].color;
                                vertices[num9].BaseTCOffset = new Vector4(Vector2.UnitX, task2.aVertices[index].texcoord.X, task2.aVertices[index].texcoord.Y);
                                vertices[num9].ScreenRot = vector;
                                vertices[num9].Up = task2.aVertices[index].up;
                                vertices[num9].Right = task2.aVertices[index].right;
                                num9++;
                            }
                            // Draw takes the number of particles, not the number of vertices.
                            devMgr.BillboardUploader.Draw(num8);
                            particleCount -= num8;
                            num7 += num8;
                        }
                        num4++;
                    }
                    else
                    {
                        // Gathers consecutive tasks while their total stays within the batch. For
                        // example, with a maximum of 100 and counts 40, 30 and 50, the run stops
                        // after 70 particles, and the next pass starts at the third task.
                        int num11 = num4;
                        int num12 = 0;
                        float num13 = 0f;
                        while (num11 < count)
                        {
                            Task task3 = tasks[num11] as Task;
                            num12 += task3.particleCount;
                            // The task that overflows is taken back out of the total and left for
                            // the next pass.
                            if (num12 > maxBatchCount)
                            {
                                num12 -= task3.particleCount;
                                break;
                            }
                            num13 += task3.Key.dist;
                            num11++;
                        }
                        // The first task always fits, because it is smaller than the batch, so the
                        // run is never empty and the average never divides by zero.
                        num13 /= (float) (num11 - num4);
                        // A merged batch gets one stencil reference, taken from the average
                        // distance of its tasks.
                        if (task.Key.renderPassType == 9)
                        {
                            devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance(num13, false, num5);
                        }
                        // index counts the particles already written by earlier tasks in this run,
                        // so each task continues where the previous one ended in the buffer.
                        int index = 0;
                        for (int k = num4; k < num11; k++)
                        {
                            Task task4 = tasks[k] as Task;
                            for (int j = 0; j < task4.particleCount; j++)
                            {
                                int num18 = task4.particles[j];
                                // Four vertices per particle. For example, the third particle of a
                                // run starts at vertex 8.
                                int num19 = (index + j) * 4;
                                Vector3 vector4 = !task4.local ? task4.aVertices[num18].pos : Vector3.Transform(task4.aVertices[num18].pos, task4.localTM);
                                Vector4 vector5 = new Vector4(task4.aVertices[num18].xAxis.X, task4.aVertices[num18].xAxis.Y, task4.aVertices[num18].yAxis.X, task4.aVertices[num18].yAxis.Y);
                                vertices[num19].Position = vector4;
                                vertices[num19].Color = task4.aVertices[num18].color;
                                vertices[num19].BaseTCOffset = new Vector4(Vector2.Zero, task4.aVertices[num18].texcoord.X, task4.aVertices[num18].texcoord.Y);
                                vertices[num19].ScreenRot = vector5;
                                vertices[num19].Up = task4.aVertices[num18].up;
                                vertices[num19].Right = task4.aVertices[num18].right;
                                num19++;
                                vertices[num19].Position = vector4;
                                vertices[num19].Color = task4.aVertices[num18].color;
                                vertices[num19].BaseTCOffset = new Vector4(Vector2.UnitY, task4.aVertices[num18].texcoord.X, task4.aVertices[num18].texcoord.Y);
                                vertices[num19].ScreenRot = vector5;
                                vertices[num19].Up = task4.aVertices[num18].up;
                                vertices[num19].Right = task4.aVertices[num18].right;
                                num19++;
                                vertices[num19].Position = vector4;
                                vertices[num19].Color = task4.aVertices[num18].color;
                                vertices[num19].BaseTCOffset = new Vector4(Vector2.One, task4.aVertices[num18].texcoord.X, task4.aVertices[num18].texcoord.Y);
                                vertices[num19].ScreenRot = vector5;
                                vertices[num19].Up = task4.aVertices[num18].up;
                                vertices[num19].Right = task4.aVertices[num18].right;
                                num19++;
                                vertices[num19].Position = vector4;
                                vertices[num19].Color = task4.aVertices[num18].color;
                                vertices[num19].BaseTCOffset = new Vector4(Vector2.UnitX, task4.aVertices[num18].texcoord.X, task4.aVertices[num18].texcoord.Y);
                                vertices[num19].ScreenRot = vector5;
                                vertices[num19].Up = task4.aVertices[num18].up;
                                vertices[num19].Right = task4.aVertices[num18].right;
                                num19++;
                            }
                            index += task4.particleCount;
                        }
                        // Draws every particle gathered in the run with a single call.
                        devMgr.BillboardUploader.Draw(num12);
                        // Continues with the task that did not fit, or ends the loop when all have
                        // been drawn.
                        num4 = num11;
                    }
                }
                // Resets the stream state once, after the last batch, not after each draw.
                devMgr.ResetGraphicStreamState();
            }
        }

        /// <summary>
        /// Returns a pooled Task, valid until the next ClearTaskCache, after which the same object
        /// may be handed out again with new data.
        /// </summary>
        public RenderTask NewTask(ParticlePoolTemplateData templ_, bool local_, ref Matrix localTM_, Particle[] particlePool_, VertexParticle[] aVertices_, int[] particles_, int particleCount_, ref Vector3 up_, ref Vector3 view_, Material2 mtl, float dist, int sortLayer, int renderPassType, Material2.ContextType contextType, Material2.ContextBase context)
        {
            // The pool doubles when it is full. For example, the 17th call grows it from 16 to 32
            // slots and keeps the existing tasks.
            if (this._taskOffset >= this._taskCache.Length)
            {
                Task[] destinationArray = new Task[this._taskCache.Length * 2];
                this._taskCache.CopyTo(destinationArray, 0);
                this._taskCache = destinationArray;
            }
            // A Task object is allocated only the first time a slot is used; later frames
            // reinitialise it in place.
            if (this._taskCache[this._taskOffset] == null)
            {
                this._taskCache[this._taskOffset] = new Task();
            }
            this._taskCache[this._taskOffset].Init(templ_, local_, ref localTM_, aVertices_, particles_, particleCount_, ref up_, ref view_, mtl, dist, sortLayer, renderPassType, contextType, context);
            this._taskOffset++;
            return this._taskCache[this._taskOffset - 1];
        }

        /// <summary>
        /// Call once all tasks handed out have been rendered; it drops their references and lets
        /// the slots be reused from index 0.
        /// </summary>
        public void ClearTaskCache()
        {
            for (int i = 0; i < this._taskOffset; i++)
            {
                this._taskCache[i].Clear();
            }
            this._taskOffset = 0;
        }

        public string GetCreatorName() => 
            "ParticlePool";

        /// <summary>
        /// Holds references to the pool's own arrays rather than copies, so the arrays must stay
        /// unchanged until Render has drawn the task.
        /// </summary>
        public class Task : RenderTask
        {
            public int particleCount;
            public ParticlePoolTemplateData templateData;
            public VertexParticle[] aVertices;
            public int[] particles;
            public Vector3 up;
            public Vector3 view;
            public bool local;
            public Matrix localTM;

            /// <summary>
            /// Drops only the reference fields and the key; the value fields stay set until the
            /// next Init overwrites them.
            /// </summary>
            public void Clear()
            {
                this.templateData = null;
                this.aVertices = null;
                this.particles = null;
                base.Key.Clear();
            }

            /// <summary>
            /// particles_ must hold at least particleCount_ indices, and each must be a valid index
            /// into aVertices_, because Render reads exactly that many.
            /// </summary>
            public void Init(ParticlePoolTemplateData templ_, bool local_, ref Matrix localTM_, VertexParticle[] aVertices_, int[] particles_, int particleCount_, ref Vector3 up_, ref Vector3 view_, Material2 mtl, float dist, int sortLayer, int renderPassType, Material2.ContextType contextType, Material2.ContextBase context)
            {
                // The template's unique ID goes into the base key, so tasks from the same template
                // share that part of the key.
                ulong uniqueID = (ulong) templ_.GetUniqueID();
                // A sort layer of 0 is replaced by 8; any other value is passed through as given.
                base.Init(mtl, dist, (sortLayer != 0) ? sortLayer : 8, renderPassType, RenderTask.RenderType.ParticlePool, uniqueID, contextType, context);
                this.templateData = templ_;
                this.aVertices = aVertices_;
                this.particles = particles_;
                this.up = up_;
                this.view = view_;
                this.particleCount = particleCount_;
                this.local = local_;
                this.localTM = localTM_;
            }
        }
    }
}
