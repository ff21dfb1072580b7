/*
 * Stand-in for the game's minimap: explored masks, pins, and the map data saved into the profile
 * (version, then the gzip of texture size, one byte per explored bit, the same for what others
 * explored, the saved pins and the public-position flag).
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Marker,
        Home,
        Death,
    }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public PinType m_type;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
        public bool m_save = true;
    }

    public static Minimap instance;
    public int m_textureSize = 256;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public byte[] GetMapData()
    {
        var data = new ZPackage();
        data.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) data.Write(m_explored[i]);
        for (int i = 0; i < m_exploredOthers.Length; i++) data.Write(m_exploredOthers[i]);
        var saved = m_pins.FindAll(p => p.m_save);
        data.Write(saved.Count);
        foreach (var pin in saved)
        {
            data.Write(pin.m_name);
            data.Write(pin.m_pos);
            data.Write((int)pin.m_type);
            data.Write(pin.m_checked);
            data.Write(pin.m_ownerID);
            data.Write(pin.m_author.ToString());
        }
        data.Write(ZNet.instance.IsReferencePositionPublic());
        var map = new ZPackage();
        map.Write(8);
        map.Write(data.GetCompressed());
        return map.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveMapData() => Game.instance.GetPlayerProfile().SetMapData(GetMapData());
}
