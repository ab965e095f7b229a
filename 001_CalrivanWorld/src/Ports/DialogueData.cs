namespace Calrivan.World.Ports;

/// <summary>
/// A choice offered at a node. Each choice names its key (<c>Key</c>), carries its own gate
/// (<c>When</c>) and its own effects (<c>Actions</c>), and points at the next node (<c>Next</c>).
/// </summary>
public sealed record DialogueChoice(
    string Key,
    DialogueCondition When,
    IReadOnlyList<DialogueAction> Actions,
    int Next);

/// <summary>
/// One line of dialogue: the localization key that gets displayed, and the predicate that gates it.
/// </summary>
public readonly record struct DialogueLine(
    string Key,
    DialogueCondition When);

/// <summary>
/// An effect of a given kind. <c>A</c>/<c>B</c> are operands interpreted per kind.
/// </summary>
public readonly record struct DialogueAction(
    DialogueActionKind Kind,
    int A,
    int B);

/// <summary>
/// One node of the dialogue graph. <c>Id</c> is its index; <c>When</c> gates the node,
/// <c>Lines</c> are the lines it may speak and <c>Choices</c> are the choices it offers.
/// </summary>
public sealed record DialogueNode(
    int Id,
    DialogueCondition When,
    IReadOnlyList<DialogueLine> Lines,
    IReadOnlyList<DialogueChoice> Choices);
