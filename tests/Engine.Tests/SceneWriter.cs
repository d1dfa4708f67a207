/*
 * Builds A3DSCENE files in memory for tests. The public fields hold header values, while the Add*
 * methods and the Actors list collect records as delegates. ToBytes writes the header, the
 * visibility block (planes, primitives, static lights) and the actor tree in one pass. Each record
 * is a closure taking the writer and the version, so its version-gated fields are chosen only when
 * ToBytes runs, and Version may be set after records are added. The actor factories (Renderable,
 * Light, Dummy, Group) fill an Actor's Body, and the *LightData helpers supply the type-specific
 * tail shared by actor lights and static lights.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;

namespace Engine.Tests
{
    /// <summary>
    /// Test-side writer of the binary A3DSCENE layout that EngineX.CreateFrom107/CreateFrom108 and
    /// SimpleVisibilitySystemCreator read, for any version from 1.07 to 1.18 (a version outside that
    /// range writes the 1.18 layout behind the given number).
    /// </summary>
    public class SceneWriter
    {
        /// <summary>One actor record (LoadActor108/107) with its children.</summary>
        public class Actor
        {
            public string Name;
            /// <summary>
            /// Written as the actor's matrix right after its name; defaults to identity.
            /// </summary>
            public Matrix Transform = Matrix.Identity;
            /// <summary>
            /// Written as an int after the visi_lock flag in every version.
            /// </summary>
            public int SortKey = -1;
            /// <summary>
            /// Written only for versions 1.14 and later, excluding 1.07.
            /// </summary>
            public string UserProperties = "";
            public string Type;
            /// <summary>
            /// Writes the type-specific part that follows Type, given the scene version being
            /// written; the default writes nothing, which is what Group relies on.
            /// </summary>
            public Action<BinaryWriter, float> Body = delegate { };
            /// <summary>
            /// Written after Body as a count followed by each child's full record, depth first.
            /// </summary>
            public List<Actor> Children = new List<Actor>();

            /// <summary>
            /// Returns the parent, not the child, so calls chain to add several children to one
            /// actor.
            /// </summary>
            public Actor Add(Actor child)
            {
                Children.Add(child);
                return this;
            }
        }

        /// <summary>
        /// Chooses the layout when ToBytes runs: 1.07 drops every gated field, and each threshold
        /// (1.08, 1.1, 1.11, 1.12, 1.13, 1.14, 1.15, 1.16, 1.17, 1.18) adds the fields checked
        /// against it.
        /// </summary>
        public float Version = 1.18f;
        public bool FogEnable;
        /// <summary>
        /// Written alpha first by ColorWXYZ, so the default goes out as 1, 0.2, 0.3, 0.4.
        /// </summary>
        public Vector4 BackColor = new Vector4(0.2f, 0.3f, 0.4f, 1.0f);
        public Vector4 FogColor = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
        /// <summary>
        /// Written after FogMax in the header, so the file holds the two in the reverse of their
        /// field order.
        /// </summary>
        public float FogMin = 10.0f;
        public float FogMax = 100.0f;
        public bool WindEnable;
        /// <summary>
        /// Written only for 1.17 and later, right after WindEnable.
        /// </summary>
        public Vector4 Wind;
        public Vector3 LightmapScale = Vector3.One;
        public string LightmapName = "";
        /// <summary>
        /// Written as a count and then each name, after LightmapName.
        /// </summary>
        public List<string> Lightmaps = new List<string>();
        public string VisibilitySystem = "SimpleVisibilitySystem";
        /// <summary>
        /// X then Y, written only for 1.18 and later, right after the visibility system name.
        /// </summary>
        public Vector2 Clip = new Vector2(0.1f, 1000.0f);
        /// <summary>The '|'-separated post-process list of 1.16+: count, then name, n, n key/value pairs.</summary>
        public string PostProcesses = "0";
        /// <summary>
        /// Deferred record writers; ToBytes writes each list's count followed by its records in
        /// insertion order.
        /// </summary>
        public List<Action<BinaryWriter, float>> Planes = new List<Action<BinaryWriter, float>>();
        public List<Action<BinaryWriter, float>> Primitives = new List<Action<BinaryWriter, float>>();
        public List<Action<BinaryWriter, float>> StaticLights = new List<Action<BinaryWriter, float>>();
        public List<Actor> Actors = new List<Actor>();

        /// <summary>
        /// Example of the version gates: at 1.07 the body is creator, mesh, freeze, litGroups,
        /// reflect and hasPhysique; at 1.12 castShadow, underWater, sortLayer and a zero Vector4
        /// sit between reflect and hasPhysique, and 1.15 adds bindToCamera.
        /// </summary>
        public static Actor Renderable(string name, string creator, string mesh, Matrix transform, uint litGroups = 1, bool freeze = false)
        {
            Actor a = new Actor { Name = name, Type = "Renderable", Transform = transform };
            a.Body = (w, v) =>
            {
                Str(w, creator);
                Str(w, mesh);
                w.Write(freeze);
                w.Write(litGroups);
                w.Write(false);                    // reflect
                if (v >= 1.08f) w.Write(true);      // castShadow (1.07 has none)
                if (v >= 1.1f) w.Write(false);      // underWater
                if (v >= 1.11f) w.Write(0);         // sortLayer
                if (v >= 1.12f) Vec4(w, Vector4.Zero);
                if (v >= 1.15f) w.Write(false);     // bindToCamera
                w.Write(false);                    // hasPhysique
            };
            return a;
        }

        /// <summary>A "Light" actor; lightData writes the creator's own block (see the *LightData helpers).</summary>
        public static Actor Light(string name, string lightType, Action<BinaryWriter, float> lightData, uint litGroups = 1, bool enable = false)
        {
            Actor a = new Actor { Name = name, Type = "Light" };
            // Body order: type name, enable flag, lit groups, a useShadow flag from 1.08, then
            // lightData called with the same version so its own gated fields match.
            a.Body = (w, v) =>
            {
                Str(w, lightType);
                w.Write(enable);
                w.Write(litGroups);
                if (v >= 1.08f) w.Write(false);     // useShadow
                lightData(w, v);
            };
            return a;
        }

        public static Actor Dummy(string name, Vector3 size)
        {
            Actor a = new Actor { Name = name, Type = "Dummy" };
            // Four fixed values (true, an empty string, 0, false) precede the size vector; only
            // the size can be set.
            a.Body = (w, v) =>
            {
                w.Write(true);
                Str(w, "");
                w.Write(0);
                w.Write(false);
                Vec3(w, size);
            };
            return a;
        }

        public static Actor Group(string name, string type = "Group")
        {
            // No Body is set, so the record goes straight from Type to the child count; the type
            // argument lets other body-less actor types reuse this.
            return new Actor { Name = name, Type = type };
        }

        public static Action<BinaryWriter, float> PointLightData(Vector3 position, Vector3 color, float near, float far)
        {
            // Position is written as a translation matrix, then color and the near and far ranges;
            // the layout is the same for every version.
            return (w, v) =>
            {
                A3DWriter.WriteMatrix(w, Matrix.CreateTranslation(position));
                Vec3(w, color);
                w.Write(near);
                w.Write(far);
            };
        }

        public static Action<BinaryWriter, float> DirectionalLightData(Vector3 direction, Vector3 color)
        {
            return (w, v) =>
            {
                // An identity matrix whose third row (M31..M33) carries the direction, with zero
                // translation.
                Matrix m = Matrix.Identity;
                m.M31 = direction.X;
                m.M32 = direction.Y;
                m.M33 = direction.Z;
                A3DWriter.WriteMatrix(w, m);
                Vec3(w, color);
                // Before 1.1 the record ends after the color.
                if (v >= 1.1f) w.Write(0.001f);    // depthBias
            };
        }

        /// <summary>A reflect plane record of the visibility block.</summary>
        public void AddPlane(int id, Vector3 normal, float d)
        {
            // The lambda captures id, normal and d, and reads the version only when ToBytes calls
            // it.
            Planes.Add((w, v) =>
            {
                w.Write(id);
                Vec3(w, normal);
                w.Write(d);
                w.Write(1.0f);
                w.Write(1.0f);                     // reflectScale
                w.Write(0.0f);                     // clipOffset
                w.Write(1);                        // blurLevel
                w.Write(1.0f);                     // blurMul
                w.Write(false);                    // enableAttenuation
                if (v >= 1.1f) w.Write(0.5f);       // waterAmplifier
                // A fixed Vector4 of ones and Vector3 of zeros close every plane record.
                Vec4(w, Vector4.One);
                Vec3(w, Vector3.Zero);
            });
        }

        /// <summary>A static primitive record of the visibility block.</summary>
        public void AddPrimitive(string creator, string file, Matrix transform, uint group = 1, int planeId = 0)
        {
            // Record order: creator, file, group, frozen, planeId, fixed defaults, version-gated
            // fields, and the world matrix last.
            Primitives.Add((w, v) =>
            {
                Str(w, creator);
                Str(w, file);
                w.Write(group);
                w.Write(false);                    // frozen
                w.Write(planeId);
                w.Write(0);                        // "sortLayer"
                w.Write(true);                     // "castShadow"
                if (v >= 1.08f) w.Write(true);      // "acceptShadow"
                if (v >= 1.1f) w.Write(false);      // "castLightmap"
                if (v >= 1.11f) w.Write(0);         // renderToLayer
                if (v >= 1.12f) Vec4(w, Vector4.Zero);
                A3DWriter.WriteMatrix(w, transform);
            });
        }

        /// <summary>A static light record of the visibility block.</summary>
        public void AddStaticLight(string lightType, uint group, Action<BinaryWriter, float> lightData)
        {
            StaticLights.Add((w, v) =>
            {
                Str(w, lightType);
                w.Write(group);
                w.Write(false);                    // "frozen"
                if (v >= 1.08f) w.Write(false);     // castShadow
                // Same tail as an actor light; lightData gets the version so point or directional
                // fields match the header's layout.
                lightData(w, v);
            });
        }

        public byte[] ToBytes()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8);
            float v = Version;
            // Exact float comparison: Version must be set to the 1.07f literal for the 1.07
            // layout.
            bool old = v == 1.07f;
            // Raw eight ASCII bytes with no length prefix, unlike strings written through Str.
            w.Write(Encoding.ASCII.GetBytes("A3DSCENE"));
            w.Write(v);
            w.Write(FogEnable);
            ColorWXYZ(w, BackColor);
            ColorWXYZ(w, FogColor);
            w.Write(FogMax);
            w.Write(FogMin);
            if (!old && v >= 1.17f)
            {
                w.Write(WindEnable);
                Vec4(w, Wind);
            }
            w.Write(1.0f);                         // lightmapFactor
            w.Write(1.0f);                         // bumpLightFactor
            Vec3(w, LightmapScale);
            if (!old && v >= 1.13f)
            {
                // Two fixed corners, -50 and 50 on each axis, for 1.13 and later.
                Vec3(w, new Vector3(-50, -50, -50));
                Vec3(w, new Vector3(50, 50, 50));
            }
            if (!old && v >= 1.15f)
            {
                w.Write(false);
                for (int i = 0; i < 7; i++) Str(w, "");
                w.Write(false);
                Str(w, "");
                Str(w, "");
                if (v >= 1.16f) Str(w, "");
                Str(w, "");
                w.Write(false);
                w.Write(false);
                Str(w, "");
                w.Write(0.0f);
            }
            Str(w, LightmapName);
            w.Write(Lightmaps.Count);
            foreach (string bitmap in Lightmaps) Str(w, bitmap);
            Str(w, VisibilitySystem);
            if (!old && v >= 1.18f)
            {
                w.Write(Clip.X);
                w.Write(Clip.Y);
            }
            Str(w, "");                            // postProcess (unused)
            // The configurable list follows the empty one only for 1.16 and later; older layouts
            // never write PostProcesses.
            if (!old && v >= 1.16f) Str(w, PostProcesses);

            w.Write(Planes.Count);
            foreach (Action<BinaryWriter, float> p in Planes) p(w, v);
            w.Write(Primitives.Count);
            foreach (Action<BinaryWriter, float> p in Primitives) p(w, v);
            w.Write(StaticLights.Count);
            foreach (Action<BinaryWriter, float> l in StaticLights) l(w, v);

            // Only top-level actors are counted here; children are counted inside their parent's
            // record.
            w.Write(Actors.Count);
            foreach (Actor a in Actors) WriteActor(w, a, v);
            // Flush before ToArray so any buffered bytes are included.
            w.Flush();
            return stream.ToArray();
        }

        static void WriteActor(BinaryWriter w, Actor a, float v)
        {
            // Record: name, transform, visi_lock, SortKey, UserProperties (1.14+), Type, Body,
            // then children recursively, so a whole subtree follows its parent.
            Str(w, a.Name);
            A3DWriter.WriteMatrix(w, a.Transform);
            w.Write(false);                        // visi_lock
            w.Write(a.SortKey);
            if (v != 1.07f && v >= 1.14f) Str(w, a.UserProperties);
            Str(w, a.Type);
            a.Body(w, v);
            w.Write(a.Children.Count);
            foreach (Actor c in a.Children) WriteActor(w, c, v);
        }

        static void ColorWXYZ(BinaryWriter w, Vector4 c)
        {
            w.Write(c.W);
            w.Write(c.X);
            w.Write(c.Y);
            w.Write(c.Z);
        }

        static void Str(BinaryWriter w, string s)
        {
            // String and vector encodings come from A3DWriter, so scene and model files share
            // them.
            A3DWriter.WriteString(w, s);
        }

        static void Vec3(BinaryWriter w, Vector3 v)
        {
            A3DWriter.WriteVector3(w, v);
        }

        static void Vec4(BinaryWriter w, Vector4 v)
        {
            A3DWriter.WriteVector4(w, v);
        }
    }
}
