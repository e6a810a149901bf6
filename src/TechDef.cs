using System.Collections.Generic;

namespace ValheimAnno
{
    /// <summary>A research of the skald's tree: its row, branch, knowledge and goods cost.</summary>
    public class TechDef
    {
        public string Id, Branch, Name, Icon, Desc;
        public int Row, Cost;
        public Dictionary<string, int> Goods = new Dictionary<string, int>();
        /// <summary>False for research that is shown but can't be taken yet.</summary>
        public bool Ready = true;
    }
}
