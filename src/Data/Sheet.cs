/*
 * Wraps one SheetData record and exposes its name, stage position and map position as properties
 * that read and write straight through to it. With no record attached, getters fall back to the id
 * or Vector2.zero and setters do nothing. WorldPosition is worked out from the stage position
 * through CoordinateMapper on every read.
 */
using System;
using MiroRo.Core;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.Data
{
    [Serializable]
    public class Sheet
    {
        public readonly string id;
        private SheetData _sheetData;
        /// <summary>
        /// An empty stored name reads back as the id, and assigning null stores the id, so a sheet
        /// with id "s1" set to null is named "s1".
        /// </summary>
        public string name { get => string.IsNullOrEmpty(_sheetData?.name) ? id : _sheetData.name; set { if (_sheetData != null) _sheetData.name = value ?? id; } }
        
        public Vector2 position 
        { 
            get => _sheetData == null ? Vector2.zero : new Vector2(_sheetData.position_x, _sheetData.position_y); 
            set { if (_sheetData != null) { _sheetData.position_x = value.x; _sheetData.position_y = value.y; } } 
        }

        // Separate from `position`, so moving a sheet on the stage never moves
        // it on the map.
        public bool BlackboardPlaced => _sheetData != null && _sheetData.map_placed;

        public Vector2 BlackboardPosition
        {
            get => _sheetData == null ? Vector2.zero : new Vector2(_sheetData.map_x, _sheetData.map_y);
            // Assigning also sets map_placed, so BlackboardPlaced turns true the first time a map
            // position is set.
            set { if (_sheetData != null) { _sheetData.map_x = value.x; _sheetData.map_y = value.y; _sheetData.map_placed = true; } }
        }

        public Sheet(string id, SheetData sheetData)
        {
            this.id = id;
            _sheetData = sheetData;
        }

        // Computed, so it's correct even if `position` changes.
        public UnityEngine.Vector3 WorldPosition => CoordinateMapper.DataToWorld(position);
    }
}
