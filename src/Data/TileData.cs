/*
 * Serializable record of one grid tile: the bank entry it shows, its type, its cell coordinates
 * and its chapter.
 */
using System;
using UnityEngine;
using MiroRo.Core;
namespace MiroRo.Data
{
    [Serializable]
    public class TileData
    {
        public string bankEntryId;
        public TileType type;
        public int gridX, gridY;
        public string chapterId;

        public TileData(string bankEntryId, TileType type, int gridX, int gridY, string chapterId)
        {
            this.bankEntryId = bankEntryId;
            this.type = type;
            this.gridX = gridX;
            this.gridY = gridY;
            this.chapterId = chapterId;
        }

        /// <summary>
        /// Computed on each read from gridX and gridY, so changing those fields moves it too.
        /// </summary>
        public Vector2Int GridPosition => new Vector2Int(gridX, gridY);
    }
}
