namespace MiroRo.Data.Banks
{
    /// <summary>
    /// A row of a CSV bank. The bank keys rows by Id and soft-deletes them through Active; the
    /// lowercase public fields behind these properties are what the CSV columns bind to.
    /// </summary>
    public interface IBankData
    {
        string Id { get; set; }
        bool Active { get; set; }
    }

    /// <summary>
    /// A row owned by a parent element (an option of a choice, a condition of a case), kept in
    /// parent-scoped order by ChildCSVBank.
    /// </summary>
    public interface IChildBankData : IBankData
    {
        string ParentId { get; set; }
        int Order { get; set; }
    }
}
