// Stand-in for the host plug-in's managed part, not the real host: it loads a cell and answers the
// component's calls. A form's handle is its form ID.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Load registers three callbacks with the native part, then parses each line as kind, editor ID
/// and hex handle into per-kind form lists, with REF lines also becoming cell objects. The
/// callbacks pass every form of a list to AddFormListItem, or match a line read from Picker against
/// REF editor IDs.
/// </summary>
internal static unsafe class Host {

    private delegate void PrintHandler(byte Source, string Message);

    private delegate void SetFormListItemHandler(byte ListID);

    private delegate string ChooseParentReferenceHandler(BatchRefData* Data, IntPtr Parent);

    [DllImport("Construction Set Extender.dll")]
    private static extern void RegisterHostHandlers(PrintHandler Print, SetFormListItemHandler SetFormListItem, ChooseParentReferenceHandler ChooseParentReference);

    /// <summary>The first three are in list ID order.</summary>
    private static readonly string[] Kinds = { "NPC", "GLOBAL", "FACTION", "REF" };

    private static List<FormData>[] Forms;

    /// <summary>The host's picker: ChooseParentReference reads an editor ID from it.</summary>
    internal static TextReader Picker = Console.In;

    // Static, so the GC doesn't collect what the native part calls.
    private static readonly PrintHandler Print = (Source, Message) => Console.WriteLine("[" + Source + "] " + Message);

    private static readonly SetFormListItemHandler SetFormListItem = (ListID) => {
        foreach (FormData Form in Forms[ListID]) {
            FormData Item = Form;
            GlobalFunctions.AddFormListItem(&Item, ListID);
        }
    };

    private static readonly ChooseParentReferenceHandler ChooseParentReference = (Data, Parent) => {
        string Name = Picker.ReadLine();
        string Result = "NONE";
        foreach (FormData Form in Forms[3]) {
            if ((new string(Form.EditorID) == Name)) {
                Data->EnableParent = Form.Handle;
                Result = Name + " (" + Form.Handle.ToString("X8") + ")";
            }
        }
        return Result;
    };

    internal static BatchRefData* Load(string[] Lines) {
        RegisterHostHandlers(Print, SetFormListItem, ChooseParentReference);
        Forms = new List<FormData>[] { new List<FormData>(), new List<FormData>(), new List<FormData>(), new List<FormData>() };
        List<CellObjectData> Objects = new List<CellObjectData>();
        foreach (string Line in Lines) {
            string[] Fields = Line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            FormData Form;
            Form.EditorID = (sbyte*)(Marshal.StringToHGlobalAnsi(Fields[1]));
            Form.Handle = Convert.ToUInt32(Fields[2], 16);
            Forms[Array.IndexOf(Kinds, Fields[0])].Add(Form);
            if ((Fields[0] == "REF")) {
                Objects.Add(new CellObjectData { EditorID = Form.EditorID, FormID = Form.Handle, Selected = ((Fields.Length > 3) ? 1 : 0) });
            }
        }
        BatchRefData* Result = (BatchRefData*)(Marshal.AllocHGlobal(sizeof(BatchRefData)));
        *Result = new BatchRefData { CellObjectCount = (uint)(Objects.Count) };
        Result->CellObjectListHead = (CellObjectData*)(Marshal.AllocHGlobal(sizeof(CellObjectData) * (Objects.Count + 1)));
        for (int i = 0; (i < Objects.Count); i++) {
            Result->CellObjectListHead[i] = Objects[i];
        }
        return Result;
    }
}
