using UnityEngine;

namespace ImmersiveTrader.Quests;

/// <summary>The memory that holds the key back for a moment after anything goes up, so the [E]s that close
/// a window cannot become a conversation with what stood behind it, already closed.
/// <para>Measured by the key's own frame rather than the window's, because the game does not put its windows
/// down in one: InventoryGui stays on the screen for a frame after [Tab] closes it (it animates out and in
/// the frame after that), so a test of the window alone says it is closed the frame it comes down, while the
/// key is still the [E] that did the closing. And the game reads that key after our frame has run (Menu before
/// Slots before Player), so the clear is held for the frame after it as well; a next key a frame later is
/// never the key that closed anything, and that one is read as it is pressed.</para></summary>
internal static class QuestKey
{
    /// <summary>
    /// Starts far enough back that the key is clear from the first frame.
    /// </summary>
    private static int openFrame = -10;

    /// <summary>Watch every frame: the frame something is seen open, it could have been answered on the next.</summary>
    internal static void Watch()
    {
        // Called each frame; the frame count of the latest frame any screen is open is all it
        // keeps.
        if (Open())
            openFrame = Time.frameCount;
    }

    /// <summary>
    /// Held for the frame something was open and the one after: open at frame 100 means clear again
    /// from frame 102.
    /// </summary>
    internal static bool Clear => Time.frameCount - openFrame > 1;

    /// <summary>Every screen the quest draws onto, the letter viewer among them.</summary>
    private static bool Open() =>
        QuestWindow.IsOpen || QuestReader.IsOpen || StoreGui.IsVisible() || InventoryGui.IsVisible()
        || TextViewer.instance != null && TextViewer.instance.IsVisible();
}
