/*
 * Gives batch editor dialogs their managed support code. It calls into a native library for debug
 * output, form list updates and parent reference selection, and reads flag bits from unmanaged
 * structs at fixed byte offsets. It also supplies list view column comparers, an ANSI string
 * buffer for native calls and image lookup from embedded resources. BatchEditor is the abstract
 * base for the dialogs: Apply asks the subclass to validate through ScrubData, then both buttons
 * go through Close, which calls Cleanup and hides the form.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Media;
using System.Resources;

/// <summary>
/// Static helpers that bridge managed code and the native library, either through P/Invoke imports
/// or as managed entry points that forward to the RefBatchEditor singleton.
/// </summary>
internal class GlobalFunctions {
    [DllImport("Construction Set Extender.dll", EntryPoint="_D_PRINT")]
    public static extern unsafe void _D_PRINT(byte Source, sbyte* Message);
    
    [DllImport("Construction Set Extender.dll", EntryPoint="BatchRefEditor_SetFormListItem")]
    public static extern void BatchRefEditor_SetFormListItem(byte ListID);
    
    [DllImport("Construction Set Extender.dll", EntryPoint="BatchRefEditor_ChooseParentReference")]
    public static extern unsafe sbyte* BatchRefEditor_ChooseParentReference(BatchRefData* Data, IntPtr Parent);

    /// <summary>
    /// Returns the first selected item, or null when nothing is selected, so callers must check for
    /// null before use.
    /// </summary>
    internal static ListViewItem GetListViewSelectedItem(ref ListView Source) {
        ListViewItem Result = null;
        if ((Source.SelectedItems.Count != 0)) {
            Result = Source.SelectedItems[0];
        }
        
        return Result;
    }
    
    /// <summary>
    /// Converts Message to a NUL-terminated ANSI buffer, hands the pointer to the native print
    /// routine, then frees the buffer; the pointer is valid only until Dispose runs.
    /// </summary>
    unsafe internal static void DebugDump(byte Source, ref string Message) {
        CStringWrapper Temp = new CStringWrapper(ref Message);
        GlobalFunctions._D_PRINT(Source, Temp.String());
        Temp.Dispose();
    }
    
    /// <summary>
    /// Sets or clears the Mask bits in place: with *Flag = 0b0101 and Mask = 0b0010, true gives
    /// 0b0111; with Mask = 0b0100, false gives 0b0001.
    /// </summary>
    unsafe internal static void ToggleFlag(uint* Flag, uint Mask, bool State) {
        if (State) {
            (*Flag) = ((*Flag) | Mask);
        }
        else {
            (*Flag) = ((*Flag) & (~Mask));
        }
    }
    
    /// <summary>
    /// Each DebugPrintChannel method differs only in the channel number passed to DebugDump as
    /// Source, here 4. Achtung plays the system Hand sound first.
    /// </summary>
    internal static void DebugPrintChannel4(string Message, bool Achtung) {
        if (Achtung) {
            SystemSounds.Hand.Play();
        }
        GlobalFunctions.DebugDump(4, ref Message);
    }
    
    internal static void DebugPrintChannel3(string Message, bool Achtung) {
        if (Achtung) {
            SystemSounds.Hand.Play();
        }
        GlobalFunctions.DebugDump(3, ref Message);
    }
    
    internal static void DebugPrintChannel2(string Message, bool Achtung) {
        if (Achtung) {
            SystemSounds.Hand.Play();
        }
        GlobalFunctions.DebugDump(2, ref Message);
    }
    
    internal static void DebugPrintChannel5(string Message, bool Achtung) {
        if (Achtung) {
            SystemSounds.Hand.Play();
        }
        GlobalFunctions.DebugDump(5, ref Message);
    }
    
    internal static void DebugPrintChannel6(string Message, bool Achtung) {
        if (Achtung) {
            SystemSounds.Hand.Play();
        }
        GlobalFunctions.DebugDump(6, ref Message);
    }
    
    /// <summary>
    /// The Has3DFlag methods read the 32-bit int at byte offset 28 of _3DData and test one bit. For
    /// a stored value of 5, Flag1 and Flag4 are true and Flag2 is false. The offset must match the
    /// native struct layout.
    /// </summary>
    unsafe internal static bool Has3DFlag1(BatchRefData._3DData* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 28))) & 1) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool Has3DFlag2(BatchRefData._3DData* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 28))) & 2) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool Has3DFlag4(BatchRefData._3DData* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 28))) & 4) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool Has3DFlag8(BatchRefData._3DData* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 28))) & 8) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool Has3DFlag16(BatchRefData._3DData* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 28))) & 16) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool Has3DFlag32(BatchRefData._3DData* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 28))) & 32) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool Has3DFlag64(BatchRefData._3DData* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 28))) & 64) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    /// <summary>
    /// The HasExtraFlag methods test bits of the 32-bit int at byte offset 20 of _Extra, in the
    /// same way as the 3D flag readers.
    /// </summary>
    unsafe internal static bool HasExtraFlag1(BatchRefData._Extra* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 20))) & 1) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool HasExtraFlag2(BatchRefData._Extra* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 20))) & 2) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool HasExtraFlag4(BatchRefData._Extra* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 20))) & 4) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool HasExtraFlag8(BatchRefData._Extra* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 20))) & 8) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool HasExtraFlag16(BatchRefData._Extra* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 20))) & 16) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    /// <summary>
    /// The HasOwnershipFlag methods test bits of the 32-bit int at byte offset 12 of _Ownership.
    /// </summary>
    unsafe internal static bool HasOwnershipFlag1(BatchRefData._Ownership* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 12))) & 1) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    unsafe internal static bool HasOwnershipFlag2(BatchRefData._Ownership* t) {
        bool Result = false;
        if ((((*((int*)(((byte*)(t)) + 12))) & 2) 
                    != 0)) {
            Result = true;
        }
        else {
            Result = false;
        }
        return Result;
    }
    
    /// <summary>
    /// MarshalAs U1 marshals the result as a single byte for native callers. The work is forwarded
    /// to the singleton's InitializeBatchEditor.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool InitializeRefBatchEditor(BatchRefData* Data) {
        bool Result = RefBatchEditor.GetSingleton().InitializeBatchEditor(Data);
        return Result;
    }
    
    unsafe internal static void AddFormListItem(FormData* Data, byte ListID) {
        RefBatchEditor.GetSingleton().AddToFormList(Data, ListID);
    }
}

/// <summary>
/// Shared state for the list view comparers: the sub-item column to read and the sort direction.
/// The parameterless form sorts column 0 ascending.
/// </summary>
internal class CSEListViewSorter {
    
    protected int _Column;
    
    protected SortOrder _Order;
    
    public CSEListViewSorter(int Index, SortOrder Order) {
        this._Column = Index;
        this._Order = Order;
    }
    
    public CSEListViewSorter() {
        this._Column = 0;
        this._Order = SortOrder.Ascending;
    }
}

internal class CSEListViewStringSorter : CSEListViewSorter, System.Collections.IComparer {
    
    public CSEListViewStringSorter(int Index, SortOrder Order) : 
            base(Index, Order) {
    }
    
    public CSEListViewStringSorter() : 
            base() {
    }
    
    /// <summary>
    /// Case-insensitive comparison of the column text, so "apple" sorts before "Banana". Descending
    /// negates the result.
    /// </summary>
    public virtual int Compare(object X, object Y) {
        int Result = -1;
        
        Result = string.Compare(((ListViewItem)(X)).SubItems[this._Column].Text, ((ListViewItem)(Y)).SubItems[this._Column].Text, true);
        if ((this._Order == SortOrder.Descending)) {
            Result = (Result * -1);
        }
        
        return Result;
    }
}

internal class CSEListViewIntSorter : CSEListViewSorter, System.Collections.IComparer {
    
    private bool Hex;
    
    /// <summary>
    /// Hex selects base 16 when parsing the column text, otherwise base 10.
    /// </summary>
    public CSEListViewIntSorter(int Index, SortOrder Order, bool Hex) : 
            base(Index, Order) {
        this.Hex = Hex;
    }
    
    public CSEListViewIntSorter() : 
            base() {
        this.Hex = false;
    }
    
    /// <summary>
    /// Read as 64-bit, so form IDs at or above 80000000 order after the lower ones.
    /// </summary>
    public virtual int Compare(object X, object Y) {
        // With Hex set, "1A" and "FF" parse to 26 and 255 and compare as -1, or 1 when descending.
        // Text that does not parse in the chosen base makes Convert.ToInt64 throw.
        int Result = -1;
        int Base = (this.Hex ? 16 : 10);
        
        Result = Convert.ToInt64(((ListViewItem)(X)).SubItems[this._Column].Text, Base).CompareTo(Convert.ToInt64(((ListViewItem)(Y)).SubItems[this._Column].Text, Base));
        if ((this._Order == SortOrder.Descending)) {
            Result = (Result * -1);
        }
        
        return Result;
    }
}

internal class CSEListViewImgSorter : CSEListViewSorter, System.Collections.IComparer {
    
    public CSEListViewImgSorter(int Index, SortOrder Order) : 
            base(Index, Order) {
    }
    
    public CSEListViewImgSorter() : 
            base() {
    }
    
    /// <summary>
    /// Ignores the column and orders items by ImageIndex. Indices 3 and 1 give 2 ascending and -2
    /// descending.
    /// </summary>
    public virtual int Compare(object X, object Y) {
        int Result = -1;
        
        Result = (((ListViewItem)(X)).ImageIndex - ((ListViewItem)(Y)).ImageIndex);
        if ((this._Order == SortOrder.Descending)) {
            Result = (Result * -1);
        }
        
        return Result;
    }
}

/// <summary>
/// Owns one ANSI copy of a string in unmanaged memory. P is the handle that gets freed, and CString
/// is the same address typed for native calls.
/// </summary>
internal class CStringWrapper : IDisposable {
    
    private IntPtr P;

    private unsafe sbyte* CString;
    
    private void Free() {
        Marshal.FreeHGlobal(this.P);
    }

    /// <summary>
    /// StringToHGlobalAnsi allocates the copy, so every instance must be disposed or finalized to
    /// release it.
    /// </summary>
    public unsafe CStringWrapper(ref string Source) {
        this.P = Marshal.StringToHGlobalAnsi(Source);
        this.CString = ((sbyte*)(this.P.ToPointer()));
    }
    
    /// <summary>
    /// Finalizer path: frees the unmanaged block when Dispose was never called.
    /// </summary>
    ~CStringWrapper() {
        this.Dispose(false);
    }
    
    private void Destroy() {
        this.ReleaseUnmanaged();
    }
    
    private void ReleaseUnmanaged() {
        this.Free();
    }

    /// <summary>
    /// The returned pointer refers to memory owned by this object and must not be used after
    /// Dispose.
    /// </summary>
    public unsafe sbyte* String() {
        sbyte* Result = this.CString;
        return Result;
    }

    /// <summary>
    /// Both branches end in Free. There are no managed resources, so disposing changes nothing
    /// about what is released.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            this.Destroy();
        }
        else {
            this.ReleaseUnmanaged();
        }
    }
    
    /// <summary>
    /// Frees the block, then suppresses finalization so the finalizer does not run for this
    /// instance.
    /// </summary>
    public void Dispose() {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}

internal class CSEGeneralException : System.Exception {
    
    public CSEGeneralException(string Message) : 
            base(Message) {
    }
}

/// <summary>
/// Looks up images by name in a resource set embedded in the executing assembly, named by BaseName.
/// </summary>
internal class ImageResourceManager {
    
    private System.Resources.ResourceManager Manager;

    public ImageResourceManager(string BaseName) {
        this.Manager = new System.Resources.ResourceManager(BaseName, System.Reflection.Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// The button's Name doubles as the resource key, so renaming a button changes which image it
    /// gets.
    /// </summary>
    public void SetupImageForToolStripButton(ToolStripButton Control) {
        Control.Image = this.CreateImageFromResource(Control.Name);
    }

    /// <summary>
    /// Returns null when the resource set is missing, when the key is absent, or when the object is
    /// not an Image, because of the as cast.
    /// </summary>
    public System.Drawing.Image CreateImageFromResource(string ResourceIdentifier) {
        System.Drawing.Image Result = null;
        try {
            Result = (this.Manager.GetObject(ResourceIdentifier) as System.Drawing.Image);
        }
        catch (MissingManifestResourceException) {
            Result = null;
        }
        return Result;
    }
}

/// <summary>
/// Base for batch edit dialogs. Subclasses create BatchEditBox and its buttons, then implement
/// validation in ScrubData and teardown in Cleanup.
/// </summary>
public abstract class BatchEditor {
    
    protected Form BatchEditBox;

    protected Button ApplyButton;

    protected Button CancelButton;

    public BatchEditor() {
    }

    protected abstract void Cleanup();

    protected abstract bool ScrubData();

    /// <summary>
    /// The dialog stays open when ScrubData returns false, leaving the subclass to report what was
    /// wrong.
    /// </summary>
    protected virtual void ApplyButton_Click(object Sender, EventArgs E) {
        if (this.ScrubData()) {
            this.Close(DialogResult.OK);
        }
    }

    protected virtual void CancelButton_Click(object Sender, System.EventArgs E) {
        this.Close(DialogResult.Cancel);
    }

    /// <summary>
    /// DialogResult is stored before Cleanup and Hide so the caller can read it afterwards. The
    /// form is hidden, not disposed.
    /// </summary>
    protected virtual void Close(DialogResult Result) {
        this.BatchEditBox.DialogResult = Result;
        this.Cleanup();
        this.BatchEditBox.Hide();
    }
}
