using Godot;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// One npc in the world: dressed in the look its def names, standing where the server's sample
/// puts it, facing its authored way, with its name and the quest mark over its head.
/// </summary>
public sealed class NpcView
{
    private readonly Label3D _name;
    private readonly Label3D _mark;

    public NpcView(Node3D parent, uint id, ActorKit kit, NpcDef? def, string name)
    {
        Id = id;
        Def = def;
        Name = name;
        Root = new CharacterActor { Name = $"Npc{id}" };
        parent.AddChild(Root);
        string idle = Clips.Idle;
        if (kit.Available && def is not null && kit.Looks.TryGet(def.Look, out var look) && LookPresets.Dress(Root, kit, look))
        {
            if (look.Idle.Length > 0) idle = look.Idle;
            Root.BuildTree(kit.HumanClips, idle, Clips.Walk, []);
        }
        _name = new Label3D
        {
            Name = "Name", Text = name, Position = new Vector3(0f, 2.1f, 0f), FontSize = 36, OutlineSize = 10,
            PixelSize = 0.005f, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
        };
        _mark = new Label3D
        {
            Name = "Mark", Visible = false, Position = new Vector3(0f, 2.5f, 0f), FontSize = 96, OutlineSize = 16,
            PixelSize = 0.005f, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true,
        };
        Root.AddChild(_name);
        Root.AddChild(_mark);
    }

    public uint Id { get; }
    public NpcDef? Def { get; }
    public string Name { get; }
    public CharacterActor Root { get; }

    /// <summary>The last sample the npc was drawn from.</summary>
    public RemoteSample Sample { get; private set; }

    /// <summary>The world view's frame tick the npc was last sampled on.</summary>
    public int Seen { get; set; }

    /// <summary>The quest mark over its head, empty without one.</summary>
    public string Mark { get; private set; } = "";

    public void Update(ViewFrame f, in RemoteSample s)
    {
        Sample = s;
        Root.Position = f.OnGround(WorldSpace.ToScene(s.X, s.Y));
        Root.Rotation = new Vector3(0f, ViewMath.YawOfOctant(s.Facing), 0f);
        Root.Step(f.Dt, f.Dt);
    }

    /// <summary>Sets the quest mark and its ink; an empty glyph clears it.</summary>
    public void SetMark(string glyph, Color ink)
    {
        Mark = glyph;
        _mark.Text = glyph;
        _mark.Modulate = ink;
        _mark.Visible = glyph.Length > 0;
    }

    public string ProbeText() => $"{Id}:{Def?.Id ?? "-"}{(Mark.Length > 0 ? ":" + Mark : "")}";
}
