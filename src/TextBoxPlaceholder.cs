/*
 * TextBox.PlaceholderText does not exist on net48 or Mono. Mono's TextBox has no cue banner, so
 * the hint is shown as the box's tooltip.
 */
namespace SoldaVik
{
    internal static class TextBoxPlaceholder
    {
        private static readonly ToolTip hints = new ToolTip();

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => hints.GetToolTip(box);
                set => hints.SetToolTip(box, value);
            }
        }
    }
}
