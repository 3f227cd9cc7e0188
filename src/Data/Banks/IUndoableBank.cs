namespace MiroRo.Data.Banks
{
    /// <summary>
    /// What BankManager needs of every bank, whatever its row type, to save it, snapshot it for
    /// undo and put a snapshot back.
    /// </summary>
    public interface IUndoableBank
    {
        /// <summary>The file name without extension; also the bank's key in an undo snapshot.</summary>
        string UndoName { get; }
        string FilePath { get; }
        bool IsDirty { get; }
        byte[] SaveToBytes();
        void LoadFromText(string text);
        void Save();
        void Reload();
        void MarkDirty();
    }
}
