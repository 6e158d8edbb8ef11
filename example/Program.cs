/*
 * Runs the editor outside its host. It builds the batch data from the cell file named by the first
 * argument and opens the editor on it. It then prints either Discarded or every reference's
 * checked state, followed by the values the editor left in the data.
 */
using System;
using System.IO;

/// <summary>Plays the host: opens the editor on a cell file and prints what came back.</summary>
internal static unsafe class Program {

    /// <summary>
    /// Windows Forms runs its dialogs on a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] Args) {
        BatchRefData* Data = Host.Load(File.ReadAllLines(Args[0]));
        if ((GlobalFunctions.InitializeRefBatchEditor(Data) == false)) {
            Console.WriteLine("Discarded");
            return;
        }
        for (int i = 0; (i < Data->CellObjectCount); i++) {
            Console.WriteLine("{0} selected {1}", new string(Data->CellObjectListHead[i].EditorID), Data->CellObjectListHead[i].Selected);
        }
        // These are copies of the nested structs, taken after the dialog has closed, so they show
        // the final values.
        BatchRefData._3DData World = Data->World3DData;
        BatchRefData._Extra Extra = Data->Extra;
        Console.WriteLine("3D: flags {0}, position {1} {2} {3}, rotation {4} {5} {6}, scale {7}", World.Flags, World.PosX, World.PosY, World.PosZ, World.RotX, World.RotY, World.RotZ, World.Scale);
        Console.WriteLine("Enable parent {0:X8}, ownership: flags {1}, owner {2:X8}, global {3:X8}, rank {4}", Data->EnableParent, Data->Ownership.Flags, Data->Ownership.Owner, Data->Ownership.Global, Data->Ownership.Rank);
        Console.WriteLine("Extra: flags {0}, count {1}, health {2}, charge {3}, time left {4}, soul level {5}", Extra.Flags, Extra.Count, Extra.Health, Extra.Charge, Extra.TimeLeft, Extra.SoulLevel);
    }
}
