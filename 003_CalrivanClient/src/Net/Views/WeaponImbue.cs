using System.Linq;
using Godot;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views
{
    /// <summary>
    /// The weapon's imbue read off the weapon itself: an overlay drawn across its own model, a motes
    /// spray around its haft, a row of glows along it, and a light at its centre. It rides under the
    /// weapon as a child of the held bow or the blade, and the motes rise or fall with the element's
    /// gravity.
    /// </summary>
    public sealed class WeaponImbue
    {
        /// <summary>The per-element paint the overlay, light, aura, and motes are each tuned on its own.</summary>
        private readonly record struct Look(float Energy, float Cover, float Base, float Rim, float Top,
            float Bands, float Pulse, float AuraM, float AuraEnergy, int Motes, float LifeS,
            float SpeedMin, float SpeedMax, float Rise, float SizeM, float MoteEnergy, Color MoteHot);

        private const float LightRangeM = 2.2f;
        private const float LightEnergy = 1.3f;

        // The storm's crackle window, in milliseconds, folded with its peer's seed so two Storm wielders
        // do not flicker in step.
        private const int StormFlickerMs = 70;

        private static readonly Look Ember = new(Energy: 1.7f, Cover: 0.85f, Base: 0.4f, Rim: 0.9f,
            Top: 0.0f, Bands: 0.0f, Pulse: 0.2f, AuraM: 0.24f, AuraEnergy: 0.9f, Motes: 30, LifeS: 0.9f,
            SpeedMin: 0.05f, SpeedMax: 0.3f, Rise: 1.4f, SizeM: 0.09f, MoteEnergy: 1.6f,
            MoteHot: new Color(1.0f, 0.8f, 0.35f, 1.0f));
        private static readonly Look Frost = new(Energy: 1.15f, Cover: 0.9f, Base: 0.35f, Rim: 0.5f,
            Top: 0.65f, Bands: 0.0f, Pulse: 0.06f, AuraM: 0.2f, AuraEnergy: 0.5f, Motes: 18, LifeS: 1.4f,
            SpeedMin: 0.02f, SpeedMax: 0.12f, Rise: -0.35f, SizeM: 0.07f, MoteEnergy: 1.1f,
            MoteHot: new Color(0.95f, 0.98f, 1.0f, 1.0f));
        private static readonly Look Storm = new(Energy: 2.4f, Cover: 0.6f, Base: 0.2f, Rim: 0.8f,
            Top: 0.0f, Bands: 1.6f, Pulse: 0.0f, AuraM: 0.22f, AuraEnergy: 1.0f, Motes: 24, LifeS: 0.22f,
            SpeedMin: 1.0f, SpeedMax: 2.4f, Rise: 0.0f, SizeM: 0.06f, MoteEnergy: 1.8f,
            MoteHot: new Color(0.95f, 0.92f, 1.0f, 1.0f));

        private static readonly StringName s_tint = "tint";
        private static readonly StringName s_energy = "energy";
        private static readonly StringName s_flicker = "flicker";

        private ShaderMaterial _overlay;
        private OmniLight3D _light;
        private GpuParticles3D _motes;
        private ShaderMaterial _moteProcess;
        private ShaderMaterial _moteDot;
        private Node3D _aura;

        /// <summary>The weapon node currently wearing the imbue — a held bow or the avatar's blade.</summary>
        public Node3D Weapon { get; private set; }

        /// <summary>The element the imbue is painted in.</summary>
        public DamageType Kind { get; private set; }

        /// <summary>Whether the motes are emitting on a worn imbue.</summary>
        public bool MotesOn => Weapon != null && GodotObject.IsInstanceValid(Weapon) && _motes is { Emitting: true };

        /// <summary>
        /// Any element other than Ember or Frost is painted as Storm.
        /// </summary>
        private static Look LookOf(DamageType kind) => kind switch
        {
            DamageType.Fire => Ember,
            DamageType.Frost => Frost,
            _ => Storm,
        };

        /// <summary>
        /// Lay the imbue over a weapon: the overlay across every mesh already on it, and the light, aura,
        /// and motes under it. A bow's overlay goes in through its rig.
        /// </summary>
        public void Put(Node3D weapon, DamageType kind, BowRig bow)
        {
            // The old weapon is stripped first, while Weapon still points at it, so its overlay
            // does not linger.
            Clear(bow);

            var hue = CastFx.ColourOf(kind, false);
            var look = LookOf(kind);
            Weapon = weapon;
            Kind = kind;

            // The meshes all share one overlay material, so changing a parameter in Glow reaches
            // all of them at once.
            _overlay ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://scene/spell/imbue_overlay.gdshader") };
            _overlay.SetShaderParameter("tint", hue);
            _overlay.SetShaderParameter("energy", look.Energy);
            _overlay.SetShaderParameter("cover", look.Cover);
            _overlay.SetShaderParameter("base", look.Base);
            _overlay.SetShaderParameter("rim", look.Rim);
            _overlay.SetShaderParameter("top", look.Top);
            _overlay.SetShaderParameter("bands", look.Bands);
            _overlay.SetShaderParameter("pulse", look.Pulse);
            // The flicker is reset to steady here; only Glow moves it, and only for Storm.
            _overlay.SetShaderParameter(s_flicker, 1.0f);

            Overlay(weapon, bow, _overlay);

            var (grip, tip) = Span(weapon);

            // The light parks at the haft's centre under the weapon and casts no shadow.
            if (_light == null || !GodotObject.IsInstanceValid(_light))
                _light = new OmniLight3D { Name = "ImbueLight", OmniRange = LightRangeM, ShadowEnabled = false };
            Reparent(_light, weapon);
            _light.Position = (grip + tip) * 0.5f;
            _light.LightColor = hue;
            _light.LightEnergy = LightEnergy;
            _light.Visible = true;

            // The aura's glows run along the weapon from a quarter up to the tip.
            var aura = Aura();
            Reparent(aura, weapon);
            aura.Visible = true;
            for (var i = 0; i < AuraGlows; i++)
            {
                var glow = (MeshInstance3D)aura.GetChild(i);
                // The glows are spread from a quarter of the way up to the tip. With 8 glows, glow
                // 0 sits at 0.25, glow 1 at about 0.357, and glow 7 at 1.0. AuraGlows must be
                // above 1, or this divides by zero.
                glow.Position = grip.Lerp(tip, 0.25f + 0.75f * i / (AuraGlows - 1));
                glow.Scale = Vector3.One * look.AuraM;
                SpellGlow.Paint(glow, hue, look.AuraEnergy);
            }

            var motes = Motes();
            Reparent(motes, weapon);
            motes.Position = (grip + tip) * 0.5f;
            var half = (tip - grip) * 0.5f;
            // The emission box's half-extents follow the weapon's half span, but each is at least
            // MoteGirthM so thin axes still scatter motes. A 0.8 span along z gives (0.04, 0.04,
            // 0.4).
            _moteProcess.SetShaderParameter("emission_shape_scale",
                new Vector3(Mathf.Max(Mathf.Abs(half.X), MoteGirthM),
                    Mathf.Max(Mathf.Abs(half.Y), MoteGirthM), Mathf.Max(Mathf.Abs(half.Z), MoteGirthM)));
            _moteProcess.SetShaderParameter("initial_linear_velocity_min", look.SpeedMin);
            _moteProcess.SetShaderParameter("initial_linear_velocity_max", look.SpeedMax);
            _moteProcess.SetShaderParameter("gravity", new Vector3(0.0f, look.Rise, 0.0f));
            // Motes fade in from a clear hot colour, are fully opaque by 0.15 of their life, turn
            // to the element's hue by 0.6, and fade out at the end.
            _moteProcess.SetShaderParameter("color_ramp", SpellGlow.Ramp(
                new[] { 0.0f, 0.15f, 0.6f, 1.0f },
                new[] { look.MoteHot with { A = 0.0f }, look.MoteHot with { A = 1.0f }, hue with { A = 0.9f }, hue with { A = 0.0f } }));
            ((QuadMesh)motes.DrawPass1).Size = Vector2.One * look.SizeM;
            motes.Amount = look.Motes;
            motes.Lifetime = look.LifeS;

            // The motes take a neutral tint and the element's own energy.
            motes.SetInstanceShaderParameter(s_tint, Colors.White);
            motes.SetInstanceShaderParameter(s_energy, look.MoteEnergy);
            motes.Emitting = true;
        }

        /// <summary>
        /// Strip the overlay, hide the light and aura, and switch the motes off. The light, aura and
        /// motes stay as children of the weapon node.
        /// </summary>
        public void Clear(BowRig bow)
        {
            var weapon = Weapon;
            if (weapon != null && GodotObject.IsInstanceValid(weapon))
                Overlay(weapon, bow, null);
            if (_light != null && GodotObject.IsInstanceValid(_light))
                _light.Visible = false;
            if (_motes != null && GodotObject.IsInstanceValid(_motes))
                _motes.Emitting = false;
            if (_aura != null && GodotObject.IsInstanceValid(_aura))
                _aura.Visible = false;
            // Once Weapon is null, MotesOn reads false and Glow does nothing.
            Weapon = null;
        }

        /// <summary>
        /// Re-paint the charge glow. Storm alone has it: the overlay, light and aura flicker together,
        /// rolled from the seed and game time.
        /// </summary>
        public void Glow(long nowMs, uint seed)
        {
            // Every element other than Storm keeps the steady values set in Put.
            // A weapon freed while still worn took the light and aura with it.
            if (Weapon == null || !GodotObject.IsInstanceValid(Weapon) || Kind != DamageType.Lightning
                || _overlay == null || _light == null)
                return;
            // Keeping the top 24 bits of the roll and dividing by 2^24 gives a fraction in [0, 1),
            // so the flicker runs from 0.5 up to just under 1.5. The roll changes once per 70 ms
            // window: at nowMs 1400 the window is 20, and it stays 20 until 1470.
            var flicker = 0.5f + (Cosmetic.Roll(seed, (uint)(nowMs / StormFlickerMs)) >> 8) / (float)(1 << 24);
            _overlay.SetShaderParameter(s_flicker, flicker);
            _light.LightEnergy = LightEnergy * flicker;
            if (_aura == null)
                return;
            var hue = CastFx.ColourOf(Kind, false);
            var energy = Storm.AuraEnergy * flicker;
            for (var i = 0; i < AuraGlows; i++)
                SpellGlow.Paint((GeometryInstance3D)_aura.GetChild(i), hue, energy);
        }

        private Node3D Aura()
        {
            // The aura is freed along with a freed weapon, so it is rebuilt whenever the held node
            // is no longer valid.
            if (_aura != null && GodotObject.IsInstanceValid(_aura))
                return _aura;
            _aura = new Node3D { Name = "ImbueAura" };
            var material = _moteDot ??= SpellGlow.NewGlowMaterial();
            for (var i = 0; i < AuraGlows; i++)
                _aura.AddChild(SpellGlow.GlowQuad("Glow" + i, material));
            return _aura;
        }

        private GpuParticles3D Motes()
        {
            // The same goes for the motes: a freed set is rebuilt with a fresh process material.
            if (_motes != null && GodotObject.IsInstanceValid(_motes))
                return _motes;
            _moteProcess = new ShaderMaterial { Shader = GD.Load<Shader>("res://scene/fire/fire_sparks.gdshader") };
            _moteProcess.SetShaderParameter("emission_sphere_radius", 1.0f);
            _moteProcess.SetShaderParameter("spread", 180.0f);
            _moteProcess.SetShaderParameter("damping_min", 0.5f);
            _moteProcess.SetShaderParameter("damping_max", 1.5f);
            _moteProcess.SetShaderParameter("scale_min", 0.6f);
            _moteProcess.SetShaderParameter("scale_max", LightEnergy);
            _moteProcess.SetShaderParameter("lifetime_randomness", 0.4f);
            _moteDot ??= SpellGlow.NewGlowMaterial();
            // With world coordinates, emitted motes stay where they were spawned and trail behind
            // a moving weapon.
            _motes = new GpuParticles3D
            {
                Name = "ImbueMotes",
                ProcessMaterial = _moteProcess,
                DrawPass1 = new QuadMesh { Size = Vector2.One * MoteGirthM, Material = _moteDot },
                LocalCoords = false,
                Emitting = false,
                FixedFps = 30,
                Interpolate = true,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                VisibilityAabb = new Aabb(-Vector3.One * 2.0f, Vector3.One * 4.0f),
            };
            return _motes;
        }

        private const float MoteGirthM = 0.04f;
        private const int AuraGlows = 8;

        /// <summary>
        /// Paint the overlay into every mesh under the weapon, skipping the motes and aura. A bow's
        /// overlay goes to its rig instead.
        /// </summary>
        private void Overlay(Node3D weapon, BowRig bow, Material overlay)
        {
            // A bow's overlay is handed to its rig and is not written onto the meshes.
            if (bow != null && ReferenceEquals(bow.Bow, weapon))
            {
                bow.RestOverlay = overlay;
                return;
            }

            var meshes = NodeTree.Descendants<GeometryInstance3D>(weapon)
                .Where(g => g != _motes && g.GetParent() != _aura);
            foreach (var mesh in meshes)
                mesh.MaterialOverlay = overlay;
        }

        private static void Reparent(Node node, Node parent)
        {
            // Nothing is done for a node that is already under this parent, so a repeated Put does
            // not churn the tree.
            if (ReferenceEquals(node.GetParent(), parent))
                return;
            // A newly built node has no parent yet, so there is nothing to detach.
            node.GetParent()?.RemoveChild(node);
            parent.AddChild(node);
        }

        /// <summary>
        /// The weapon's own length, read as the longest side of the merged AABB of its meshes folded
        /// into its own space, so the long axis is which way the weapon runs. With no mesh under it the
        /// span runs 0.8 along +z.
        /// </summary>
        private (Vector3 Grip, Vector3 Tip) Span(Node3D weapon)
        {
            var inverse = weapon.GlobalTransform.AffineInverse();
            var merged = NodeTree.Descendants<MeshInstance3D>(weapon)
                .Where(m => m.GetParent() != _aura)
                .Select<MeshInstance3D, Aabb?>(m => inverse * m.GlobalTransform * m.GetAabb())
                .Aggregate<Aabb?, Aabb?>(null, (total, next) => total is { } t && next is { } n ? t.Merge(n) : next);
            if (merged is not { } box)
                return (Vector3.Zero, new Vector3(0.0f, 0.0f, 0.8f));
            var center = box.GetCenter();
            var size = box.Size;
            // When sides tie, x wins over y and y wins over z.
            var axis = size.X >= size.Y && size.X >= size.Z ? new Vector3(size.X, 0, 0)
                : size.Y >= size.Z ? new Vector3(0, size.Y, 0) : new Vector3(0, 0, size.Z);
            return (center - axis * 0.5f, center + axis * 0.5f);
        }
    }
}
