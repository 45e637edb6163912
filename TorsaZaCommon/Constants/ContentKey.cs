namespace TorsaZa.Common.Constants
{
    /// <summary>
    /// Keys of the translated texts a block popup may replace.
    /// </summary>
    public enum ContentKey
    {
        PopupMessage,
        PopupRequestButton,
        PopupHideButton
    }
}
