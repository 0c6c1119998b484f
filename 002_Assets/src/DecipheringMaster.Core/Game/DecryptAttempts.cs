using DecipheringMaster.Messaging;

namespace DecipheringMaster.Game;

/// <summary>
/// Immutable record of one guessed letter: every property is get-only and is set once in the
/// constructor, so an attempt cannot change after it is created.
/// </summary>
public sealed class DecryptAttempt
{
    public int Id { get; }
    public LiveMessage Sender { get; }
    public char Letter { get; }
    public bool IsCorrect { get; }
    public int TargetSlot { get; }
    public DecryptAttemptSource Source { get; }
    public string? GiftName { get; }
    public int GiftAttemptsAdded { get; }
    public bool CompressAnimation { get; }

    /// <summary>
    /// The last three parameters are optional; when omitted, GiftName stays null, GiftAttemptsAdded
    /// stays zero and CompressAnimation stays false.
    /// </summary>
    public DecryptAttempt(
        int id,
        LiveMessage sender,
        char letter,
        bool isCorrect,
        int targetSlot,
        DecryptAttemptSource source,
        string? giftName = null,
        int giftAttemptsAdded = 0,
        bool compressAnimation = false)
    {
        Id = id;
        Sender = sender;
        Letter = letter;
        IsCorrect = isCorrect;
        TargetSlot = targetSlot;
        Source = source;
        GiftName = giftName;
        GiftAttemptsAdded = giftAttemptsAdded;
        CompressAnimation = compressAnimation;
    }
}

/// <summary>
/// A readonly struct whose three values are fixed at construction; unlike DecryptAttempt.GiftName,
/// its GiftName is declared non-nullable.
/// </summary>
public readonly struct GiftBoostNotice
{
    public LiveMessage Sender { get; }
    public string GiftName { get; }
    public int AttemptsAdded { get; }

    public GiftBoostNotice(LiveMessage sender, string giftName, int attemptsAdded)
    {
        Sender = sender;
        GiftName = giftName;
        AttemptsAdded = attemptsAdded;
    }
}
