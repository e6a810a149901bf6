using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The game's own icons for items and pieces, by prefab name.</summary>
    public static class Icons
    {
        /// <summary>The icon of the item prefab, or null where there is no such item.</summary>
        public static Sprite Item(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>The icon of the piece prefab, or null where there is no such piece.</summary>
        public static Sprite Piece(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            global::Piece p = go != null ? go.GetComponent<global::Piece>() : null;
            return p != null ? p.m_icon : null;
        }

        /// <summary>Draws the sprite's part of its texture into r.</summary>
        public static void Draw(Rect r, Sprite s)
        {
            Texture2D t = s.texture;
            Rect tr = s.textureRect;
            GUI.DrawTextureWithTexCoords(r, t, new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height));
        }
    }
}
