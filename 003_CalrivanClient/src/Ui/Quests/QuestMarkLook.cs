using Godot;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Quests.Model;

namespace Calrivan.Client.Ui.Quests;

/// <summary>
/// Qual caractere e qual cor cada marca usa. UMA fonte para a lista, o
/// minimapa e o NPC no mundo: '!' dourado para missão disponível, '?' para
/// missão em curso (cinza) ou pronta a entregar (dourado); sem marca, vazio.
/// </summary>
public static class QuestMarkLook
{
    public static readonly Color Gold = MapIcons.Gold;
    public static readonly Color Grey = new("#bdb6a8");

    // O dourado mais forte do balão sobre o NPC no mundo.
    public static readonly Color WorldGold = new(1.75f, 1.2f, 0.16f, 1f);

    /// <summary>
    /// Kinds other than Available, Progress and Ready, None included, give an empty glyph, so
    /// nothing is drawn.
    /// </summary>
    public static string Glyph(QuestMarkKind kind) => kind switch
    {
        QuestMarkKind.Available => "!",
        QuestMarkKind.Progress or
        QuestMarkKind.Ready => "?",
        _ => ""
    };

    /// <summary>
    /// Only Progress is grey. Ready, Available and even None use the same gold.
    /// </summary>
    public static Color Ink(QuestMarkKind kind) =>
        kind == QuestMarkKind.Progress ? Grey : Gold;

    public static Color WorldInk(QuestMarkKind kind) =>
        kind == QuestMarkKind.Progress ? Grey : WorldGold;
}
