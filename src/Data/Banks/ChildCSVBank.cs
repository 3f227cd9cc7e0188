using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// A CSVBank variant for child entries that belong to a parent element.
    /// Provides parent-scoped queries in addition to all base bank functionality.
    /// </summary>
    public class ChildCSVBank<T> : CSVBank<T> where T : IChildBankData, new()
    {
        // Index: parentId -> list of children
        private Dictionary<string, List<T>> _parentIndex = new Dictionary<string, List<T>>();

        /// <summary>
        /// T must provide ParentId and Order; those are the only fields the parent-scoped queries
        /// here use.
        /// </summary>
        public ChildCSVBank(string filePath, string idPrefix, string[] columns)
            : base(filePath, idPrefix, columns) { }

        /// <summary>
        /// Get all active child entries for a given parent, sorted by Order.
        /// </summary>
        public IEnumerable<T> GetByParent(string parentId)
        {
            // Results are computed lazily by a linear scan each time they are enumerated; children
            // with equal Order keep dictionary order.
            return GetActive()
                .Where(e => e.ParentId == parentId)
                .OrderBy(e => e.Order);
        }

        /// <summary>
        /// Get all child entries for a given parent (including inactive), sorted by Order.
        /// </summary>
        public IEnumerable<T> GetAllByParent(string parentId)
        {
            return GetAll()
                .Where(e => e.ParentId == parentId)
                .OrderBy(e => e.Order);
        }

        /// <summary>
        /// Create a child entry for a parent with auto-incrementing order.
        /// </summary>
        public T CreateForParent(string parentId)
        {
            var existing = GetByParent(parentId);
            // DefaultIfEmpty(-1) makes the first child get order 0; with orders 0,1,4 the next one
            // gets 5, because gaps are not filled.
            int maxOrder = existing.Select(e => e.Order).DefaultIfEmpty(-1).Max();

            // Create already marks the bank dirty and raises OnBankChanged; Update then also
            // raises OnEntryChanged.
            T entry = Create();
            entry.ParentId = parentId;
            entry.Order = maxOrder + 1;
            Update(entry);
            return entry;
        }

        /// <summary>
        /// Reorder children of a parent by setting provided sequence of IDs.
        /// </summary>
        public void ReorderChildren(string parentId, List<string> orderedIds)
        {
            // Only active children are reordered; ids that are missing or inactive are skipped,
            // but their index is still used up.
            var children = GetByParent(parentId).ToList();
            for (int i = 0; i < orderedIds.Count; i++)
            {
                // Children left out of orderedIds keep their old Order and can end up sharing a
                // value with a reordered one.
                var child = children.FirstOrDefault(c => c.Id == orderedIds[i]);
                if (child != null)
                {
                    child.Order = i;
                    Update(child);
                }
            }
        }

        /// <summary>
        /// Move a child to a new position within its parent.
        /// </summary>
        public void MoveChild(string childId, int newOrder)
        {
            // Get returns default for an unknown id; a null id would make the dictionary lookup
            // throw.
            var child = Get(childId);
            if (child == null) return;

            // The child may be inactive, but only active siblings are shifted.
            var siblings = GetByParent(child.ParentId).ToList();
            int oldOrder = child.Order;

            // newOrder is not checked against the sibling count, so it can leave gaps;
            // RecompactOrders closes them up.
            if (newOrder == oldOrder) return;

            // Shift siblings between old and new positions
            foreach (var sibling in siblings)
            {
                if (sibling.Id == childId) continue;

                // Example: moving from 3 to 1 raises orders 1 and 2 by one; moving from 1 to 3
                // lowers orders 2 and 3 by one.
                if (newOrder < oldOrder)
                {
                    // Moving up: shift siblings down
                    if (sibling.Order >= newOrder && sibling.Order < oldOrder)
                    {
                        sibling.Order++;
                        Update(sibling);
                    }
                }
                else
                {
                    // Moving down: shift siblings up
                    if (sibling.Order > oldOrder && sibling.Order <= newOrder)
                    {
                        sibling.Order--;
                        Update(sibling);
                    }
                }
            }

            child.Order = newOrder;
            Update(child);
        }

        /// <summary>
        /// Deactivate all children of a parent.
        /// </summary>
        public void DeactivateByParent(string parentId)
        {
            // A list is built first so that deactivating children does not change the sequence
            // while it is being walked.
            var children = GetByParent(parentId).ToList();
            foreach (var child in children)
            {
                // Inactive children are left as they are, and their Order is not changed.
                Deactivate(child.Id);
            }
        }

        /// <summary>
        /// Recompact orders within a parent (0, 1, 2...).
        /// </summary>
        public void RecompactOrders(string parentId)
        {
            // The list is already sorted by Order, so the relative order is kept; orders 2,5,9
            // become 0,1,2.
            var children = GetByParent(parentId).ToList();
            for (int i = 0; i < children.Count; i++)
            {
                if (children[i].Order != i)
                {
                    var child = children[i];
                    child.Order = i;
                    Update(children[i]);
                }
            }
        }

        /// <summary>
        /// Count active children for a parent.
        /// </summary>
        public int CountByParent(string parentId)
        {
            return GetByParent(parentId).Count();
        }
    }
}
