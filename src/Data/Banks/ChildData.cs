using System;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Base of every child row (action operations, choice options, conditions, translations).
    /// The four shared fields are also the first four CSV columns of every subclass.
    /// </summary>
    [Serializable]
    public abstract class ChildData : IChildBankData
    {
        public string id;
        /// <summary>New rows start active; a row saved with active false stays in the bank.</summary>
        public bool active = true;
        public string parent_id = "";
        public int order;

        // The interface goes through the properties; the CSV binds the lowercase fields.
        public string Id { get => id; set => id = value; }
        public bool Active { get => active; set => active = value; }
        public string ParentId { get => parent_id; set => parent_id = value; }
        public int Order { get => order; set => order = value; }
    }
}
