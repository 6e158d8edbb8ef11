/// <summary>
/// Every field before a Flags field is 4 bytes, so it sits where the Has...Flag helpers read it.
/// </summary>
internal unsafe struct BatchRefData {
    public const byte NPCList = 0, GlobalList = 1, FactionList = 2;

    public CellObjectData* CellObjectListHead;
    public uint CellObjectCount;
    public uint EnableParent;
    public _3DData World3DData;
    public _Ownership Ownership;
    public _Extra Extra;

    internal struct _3DData {
        public float PosX, PosY, PosZ, RotX, RotY, RotZ, Scale;
        public uint Flags;
    }

    /// <summary>Flags: 1 sets ownership, 2 makes the owner an NPC (with the global), else a faction (with the rank).</summary>
    internal struct _Ownership {
        public uint Owner, Global;
        public int Rank;
        public uint Flags;
    }

    /// <summary>SoulLevel: 0 None, 1 Petty, 2 Lesser, 3 Common, 4 Greater, 5 Grand.</summary>
    internal struct _Extra {
        public int Count;
        public float Health;
        public int Charge;
        public float TimeLeft;
        public int SoulLevel;
        public uint Flags;
    }
}

internal unsafe struct CellObjectData {
    public sbyte* EditorID;
    public uint FormID;
    /// <summary>In: the host's selection. Out: the checked state.</summary>
    public int Selected;
}

internal unsafe struct FormData {
    public sbyte* EditorID;
    public uint Handle;
}
