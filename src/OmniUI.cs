namespace OmniTool;

/// <summary>The plug-in's overlays as the game's input sees them.</summary>
internal static class OmniUI
{
    // True while the quick menu, the presets window or the rules window is open.
    internal static bool Blocking => OmniMenu.Open || AdvTransfer.Open || Assistant.Open;
    // Also true for 0.35 s after the quick menu closes, so the click that closed it does not reach the tool.
    internal static bool Busy => Blocking || OmniMenu.Busy;
}
