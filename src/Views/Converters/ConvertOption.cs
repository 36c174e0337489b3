namespace Maps.UI.Views.Converters
{
    public enum ConvertOption
    {
        // convert with and logic
        And,

        // convert with or logic
        Or,
    }
}
