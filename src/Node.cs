using System.Collections.Generic;

namespace DranoNia.CoreShield
{
    /// <summary>Et felt i pakketræet og de bytes i pakken, det dækker.</summary>
    class Node
    {
        public string Text;
        public int Start, Len;
        public List<Node> Kids = new List<Node>();

        /// <summary>Adds a child covering len bytes from start and returns it.</summary>
        public Node Add(string text, int start, int len)
        {
            var n = new Node { Text = text, Start = start, Len = len };
            Kids.Add(n);
            return n;
        }
    }
}
