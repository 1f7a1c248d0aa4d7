using System.Windows.Forms;

/// <summary>
/// The few newer framework members the code calls that net48 lacks and Polyfill does not supply.
/// Global, so every namespace of the program sees them.
/// </summary>
internal static class Net48Compat
{
    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog has no title option; the description shows inside it.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }

        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}
