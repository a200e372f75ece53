/*
 * Rebuilds the app's taskbar jump list so that it holds one item, which relaunches the app with
 * the NewDraft argument. Update loads the current list, clears it, adds the item and saves it, and
 * it logs and swallows any exception.
 */
using Windows.UI.StartScreen;
using StartJumpList = Windows.UI.StartScreen.JumpList;

namespace AIWritingPal;

/// <summary>
/// The taskbar button's right-click jump list: a single New entry. A failure here only costs
/// the entry.
/// </summary>
public static class JumpList
{
    public const string NewDraft = "--new";

    public static async Task Update()
    {
        try
        {
            if (!StartJumpList.IsSupported())
            {
                Timing.Log("jump list: not supported here");
                return;
            }
            var list = await StartJumpList.LoadCurrentAsync();
            // None hides the system-managed recent or frequent group, so the New entry stands
            // alone.
            list.SystemGroupKind = JumpListSystemGroupKind.None;
            list.Items.Clear();
            var item = JumpListItem.CreateWithArguments(NewDraft, L10n.T("mac.menu.new"));
            item.Logo = new Uri("ms-appx:///Assets/app.ico");
            list.Items.Add(item);
            await list.SaveAsync();
            Timing.Log("jump list: saved");
        }
        catch (Exception e)
        {
            Timing.Log($"jump list: {e.Message}");
        }
    }
}
