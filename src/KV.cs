namespace ValheimAnno
{
    /// <summary>A good and its count: a prefab name as key, an amount as value.</summary>
    [System.Serializable]
    public class KV
    {
        public string K = "";
        public int V;

        public KV() { }

        public KV(string k, int v)
        {
            K = k;
            V = v;
        }
    }
}
