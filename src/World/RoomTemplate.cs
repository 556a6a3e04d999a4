/*
 * Holds a named room layout as rows of characters and lists its cells as (column, row, character),
 * one row at a time. Width is read from the first row, while Cells walks each row at its own
 * length.
 */
using System.Collections.Generic;
using AshesOfGrace.Core;

namespace AshesOfGrace.World
{
    public class RoomTemplate
    {
        public string Name { get; }
        public RoomType Type { get; }
        public string[] Layout { get; }

        /// <summary>
        /// An empty Layout makes this throw, while Height gives 0.
        /// </summary>
        public int Width => Layout[0].Length;
        public int Height => Layout.Length;

        public RoomTemplate(string name, RoomType type, string[] layout)
        {
            Name = name;
            Type = type;
            Layout = layout;
        }

        /// <summary>
        /// Example: the layout {"#.", "##"} yields (0,0,'#'), (1,0,'.'), (0,1,'#'), (1,1,'#').
        /// </summary>
        public IEnumerable<(int x, int y, char ch)> Cells()
        {
            for (int row = 0; row < Layout.Length; row++)
            {
                string line = Layout[row];
                for (int col = 0; col < line.Length; col++)
                    yield return (col, row, line[col]);
            }
        }
    }
}
