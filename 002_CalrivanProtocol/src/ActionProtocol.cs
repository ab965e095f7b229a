/*
 * Packs and checks the one-byte arguments that go with input action ids. A board visit puts a
 * commit bit above a 5-bit request, and a dialogue choice puts a 5-bit sequence above a 3-bit
 * choice index. InputEntrySeq lets the shared input history read and restamp an entry's Seq.
 */
using Obririx.Net.Action;

namespace Calrivan.Protocol;

public static class InputActionId
{
    public const byte None = 0, Revive = 1, Interact = 2, DialogueChoose = 3, DialogueClose = 4;
    public const byte Rune = 5, QuestAbandon = 6, Board = 7, WorkSwing = 8, Eat = 9, Talent = 10;
    public const byte TestCounter = 11;
    /// High bit of the board arg: this visit commits, don't browse.
    const byte BoardTurnIn = 0x80;
    public const byte BoardClose = 0xFF;
    public const int MaxBoardRequest = 31;
    public const int MaxChoiceIndex = 7;

    /// <summary>
    /// Example: BoardArg(true, 3) gives 0x80 | 3 = 0x83. Only the low five request bits are kept
    /// and bits 5 and 6 stay clear, so no result equals BoardClose.
    /// </summary>
    public static byte BoardArg(bool turnIn, int request) =>
        (byte)((turnIn ? BoardTurnIn : 0) | (request & MaxBoardRequest));

    /// <summary>
    /// Example: seq 42 and choice 2 give ((42 &amp; 31) &lt;&lt; 3) | 2 = 82, and
    /// ChooseSeqMatches(82, 42) holds.
    /// </summary>
    public static byte ChooseArg(byte seq, int choice) =>
        (byte)(((seq & MaxBoardRequest) << 3) | (choice & MaxChoiceIndex));

    public static int ChooseIndex(byte arg) => arg & MaxChoiceIndex;

    public static bool ChooseSeqMatches(byte arg, byte seq) =>
        (arg >> 3) == (seq & MaxBoardRequest);
}

internal readonly struct InputEntrySeq : ISequencedInput<InputEntry>
{
    public static ushort SeqOf(in InputEntry entry) => entry.Seq;
    public static InputEntry WithSeq(in InputEntry entry, ushort seq)
    {
        var copy = entry;
        copy.Seq = seq;
        return copy;
    }
}
