namespace Allelin;

// The size step a key asks for: +1 for plus, equals and keypad plus; -1 for minus, underscore and keypad minus; null for any other key.
internal static class ThumbnailKeys
{
    public static int? Step(uint keyval)
    {
        // Only the keyval is read, so a held modifier such as Shift does not change the step.
        switch (keyval)
        {
            case 43:
            case 61:
            case 65451:
                return 1;
            case 45:
            case 95:
            case 65453:
                return -1;
            default:
                return null;
        }
    }
}
