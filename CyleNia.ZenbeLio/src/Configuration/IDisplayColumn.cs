namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// Something that can be shown as a column:  a Filter or a DisplayOnlyField.
    /// </summary>
    public interface IDisplayColumn {
        string InternalCode { get; }
    }
}
