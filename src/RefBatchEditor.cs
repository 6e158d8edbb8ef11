/*
 * Builds one modal Windows Forms dialog and reuses it for every batch. The constructor lays out
 * the reference list, four tabs of values and the Apply and Discard buttons. InitializeBatchEditor
 * fills the lists from the host's BatchRefData and shows the dialog. ScrubData turns the ticked
 * boxes into flag bits and values. InitializeBatchEditor must run first, because it sets the
 * pointer that ScrubData and the parent chooser read; Cleanup clears the controls and that
 * pointer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The host's references with check boxes, and the values to set on them.
/// </summary>
internal unsafe class RefBatchEditor : BatchEditor {

    /// <summary>
    /// Created on the first GetSingleton call and kept, so the same controls serve every batch.
    /// </summary>
    private static RefBatchEditor Singleton;

    /// <summary>
    /// Host-owned data for the open batch; it is set by InitializeBatchEditor, written only by a
    /// successful ScrubData, and nulled by Cleanup.
    /// </summary>
    private BatchRefData* BatchData;

    /// <summary>
    /// Each row's Tag is its index into CellObjectListHead, so the checked state goes back to the
    /// right reference even after sorting.
    /// </summary>
    private ListView ObjectList;

    private int SortColumn;

    private SortOrder SortDirection;

    /// <summary>
    /// Entry i stands for flag bit 1 &lt;&lt; i and for PosX, PosY, PosZ, RotX, RotY, RotZ and
    /// Scale, in that order.
    /// </summary>
    private CheckBox[] World3DChecks = new CheckBox[7];

    private TextBox[] World3DBoxes = new TextBox[7];

    private Button EnableParentButton;

    private CheckBox SetOwnershipCheck;

    /// <summary>
    /// Only this radio is kept; faction ownership is read as NPCRadio not being checked.
    /// </summary>
    private RadioButton NPCRadio;

    /// <summary>Indexed by list ID; an item's Tag is the form's handle.</summary>
    private ListView[] FormLists = new ListView[3];

    private TextBox RankBox;

    /// <summary>
    /// There are five checks but four text boxes: the fifth check, Soul Level, takes its value from
    /// SoulLevelBox, and AddValues adds no box past the array's end.
    /// </summary>
    private CheckBox[] ExtraChecks = new CheckBox[5];

    private TextBox[] ExtraBoxes = new TextBox[4];

    /// <summary>
    /// The selected index is stored as the soul level, so the item order must follow the 0 to 5
    /// scale.
    /// </summary>
    private ComboBox SoulLevelBox;

    /// <summary>
    /// The control names set here are the keys the tests find controls by; AddValues drops spaces,
    /// so "Position X" becomes PositionXCheck and PositionXBox.
    /// </summary>
    private RefBatchEditor() {
        // With no control box, the dialog can be closed only through its buttons.
        this.BatchEditBox = new Form { Text = "Batch Edit References", ClientSize = new Size(680, 350), ControlBox = false };
        FlowLayoutPanel Main = this.Add(this.BatchEditBox, new FlowLayoutPanel { Dock = DockStyle.Fill }, "MainPanel", "");
        this.ObjectList = this.AddList(Main, "ObjectList", 260, 300, "Editor ID", "Form ID");
        this.ObjectList.CheckBoxes = true;
        this.ObjectList.ColumnClick += this.ObjectList_ColumnClick;
        TabControl Tabs = this.Add(Main, new TabControl { Size = new Size(400, 300) }, "EditTabs", "");

        FlowLayoutPanel Page = this.AddPage(Tabs, "World3D", "3D Data");
        this.AddValues(Page, new string[] { "Position X", "Position Y", "Position Z", "Rotation X", "Rotation Y", "Rotation Z", "Scale" }, this.World3DChecks, this.World3DBoxes);

        Page = this.AddPage(Tabs, "EnableParent", "Enable Parent");
        this.EnableParentButton = this.Add(Page, new Button { Width = 300 }, "EnableParentButton", "NONE");
        this.EnableParentButton.Click += this.EnableParentButton_Click;

        Page = this.AddPage(Tabs, "Ownership", "Ownership");
        this.SetOwnershipCheck = this.Add(Page, new CheckBox { Width = 380 }, "SetOwnershipCheck", "Set Ownership");
        this.NPCRadio = this.Add(Page, new RadioButton { Checked = true }, "NPCRadio", "NPC");
        this.Add(Page, new RadioButton { Width = 270 }, "FactionRadio", "Faction");
        // Kinds follow the list IDs NPCList 0, GlobalList 1 and FactionList 2, giving the names
        // NPCList, GlobalList and FactionList.
        string[] Kinds = { "NPC", "Global", "Faction" };
        for (int i = 0; (i < 3); i++) {
            this.FormLists[i] = this.AddList(Page, Kinds[i] + "List", 120, 150, Kinds[i]);
        }
        this.Add(Page, new Label { Width = 40 }, "RankLabel", "Rank");
        this.RankBox = this.Add(Page, new TextBox { Width = 70 }, "RankBox", "");

        Page = this.AddPage(Tabs, "Extra", "Extra");
        this.AddValues(Page, new string[] { "Count", "Health", "Charge", "Time Left", "Soul Level" }, this.ExtraChecks, this.ExtraBoxes);
        this.SoulLevelBox = this.Add(Page, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, "SoulLevelBox", "");
        this.SoulLevelBox.Items.AddRange(new object[] { "None", "Petty", "Lesser", "Common", "Greater", "Grand" });
        this.SoulLevelBox.SelectedIndex = 0;

        this.ApplyButton = this.Add(Main, new Button(), "ApplyButton", "Apply");
        this.ApplyButton.Click += this.ApplyButton_Click;
        this.CancelButton = this.Add(Main, new Button(), "CancelButton", "Discard");
        this.CancelButton.Click += this.CancelButton_Click;
    }

    internal static RefBatchEditor GetSingleton() {
        if ((Singleton == null)) {
            Singleton = new RefBatchEditor();
        }
        return Singleton;
    }

    /// <summary>
    /// This only adds rows, so it relies on Cleanup having emptied the lists after the previous
    /// batch. The Form ID shows as eight hex digits, e.g. 0x12345 becomes 00012345, and a nonzero
    /// Selected starts the row checked.
    /// </summary>
    internal bool InitializeBatchEditor(BatchRefData* Data) {
        this.BatchData = Data;
        for (int i = 0; (i < Data->CellObjectCount); i++) {
            CellObjectData* Reference = &Data->CellObjectListHead[i];
            this.ObjectList.Items.Add(new ListViewItem(new string[] { new string(Reference->EditorID), Reference->FormID.ToString("X8") }) { Checked = (Reference->Selected != 0), Tag = i });
        }
        for (byte ListID = 0; (ListID < 3); ListID++) {
            GlobalFunctions.BatchRefEditor_SetFormListItem(ListID);
        }
        // Blocks until the dialog closes; only an OK result counts as applied.
        bool Result = (this.BatchEditBox.ShowDialog() == DialogResult.OK);
        return Result;
    }

    /// <summary>
    /// The handle goes in Tag so GetSelectedHandle can read it back; ListID must be 0 to 2.
    /// </summary>
    internal void AddToFormList(FormData* Data, byte ListID) {
        this.FormLists[ListID].Items.Add(new ListViewItem(new string(Data->EditorID)) { Tag = Data->Handle });
    }

    /// <summary>
    /// Edits a copy, written back only when every ticked value parses.
    /// </summary>
    protected override bool ScrubData() {
        // Stays false when a ticked value fails to parse, telling the caller the batch was not
        // applied.
        bool Result = false;
        // World and Extra point into this copy, so a failed parse leaves the host's data as it
        // was.
        BatchRefData Data = *this.BatchData;
        BatchRefData._3DData* World = &Data.World3DData;
        BatchRefData._Extra* Extra = &Data.Extra;

        try {
            // The flags are rebuilt from the checks, so ticking Position X (bit 1) and Scale (bit
            // 64) gives 65.
            for (int i = 0; (i < 7); i++) {
                GlobalFunctions.ToggleFlag(&World->Flags, (uint)(1 << i), this.World3DChecks[i].Checked);
            }
            for (int i = 0; (i < 5); i++) {
                GlobalFunctions.ToggleFlag(&Extra->Flags, (uint)(1 << i), this.ExtraChecks[i].Checked);
            }
            // Bit 1 is Set Ownership and bit 2 is the NPC radio, so NPC ownership gives 3 and
            // faction ownership gives 1.
            GlobalFunctions.ToggleFlag(&Data.Ownership.Flags, 1, this.SetOwnershipCheck.Checked);
            GlobalFunctions.ToggleFlag(&Data.Ownership.Flags, 2, this.NPCRadio.Checked);

            // Only ticked values are parsed; the rest keep the numbers the host supplied.
            if (GlobalFunctions.Has3DFlag1(World)) { World->PosX = this.ParseFloat(this.World3DBoxes[0]); }
            if (GlobalFunctions.Has3DFlag2(World)) { World->PosY = this.ParseFloat(this.World3DBoxes[1]); }
            if (GlobalFunctions.Has3DFlag4(World)) { World->PosZ = this.ParseFloat(this.World3DBoxes[2]); }
            if (GlobalFunctions.Has3DFlag8(World)) { World->RotX = this.ParseFloat(this.World3DBoxes[3]); }
            if (GlobalFunctions.Has3DFlag16(World)) { World->RotY = this.ParseFloat(this.World3DBoxes[4]); }
            if (GlobalFunctions.Has3DFlag32(World)) { World->RotZ = this.ParseFloat(this.World3DBoxes[5]); }
            if (GlobalFunctions.Has3DFlag64(World)) { World->Scale = this.ParseFloat(this.World3DBoxes[6]); }

            // An NPC owner comes with a global and a faction owner with a rank; a null selected
            // item gives handle 0.
            if (GlobalFunctions.HasOwnershipFlag1(&Data.Ownership)) {
                if (GlobalFunctions.HasOwnershipFlag2(&Data.Ownership)) {
                    Data.Ownership.Owner = this.GetSelectedHandle(BatchRefData.NPCList);
                    Data.Ownership.Global = this.GetSelectedHandle(BatchRefData.GlobalList);
                }
                else {
                    Data.Ownership.Owner = this.GetSelectedHandle(BatchRefData.FactionList);
                    Data.Ownership.Rank = this.ParseInt(this.RankBox);
                }
            }

            if (GlobalFunctions.HasExtraFlag1(Extra)) { Extra->Count = this.ParseInt(this.ExtraBoxes[0]); }
            if (GlobalFunctions.HasExtraFlag2(Extra)) { Extra->Health = this.ParseFloat(this.ExtraBoxes[1]); }
            if (GlobalFunctions.HasExtraFlag4(Extra)) { Extra->Charge = this.ParseInt(this.ExtraBoxes[2]); }
            if (GlobalFunctions.HasExtraFlag8(Extra)) { Extra->TimeLeft = this.ParseFloat(this.ExtraBoxes[3]); }
            if (GlobalFunctions.HasExtraFlag16(Extra)) { Extra->SoulLevel = this.SoulLevelBox.SelectedIndex; }

            *this.BatchData = Data;
            // Check states are written through each row's Tag index, and only once every value has
            // parsed.
            foreach (ListViewItem Item in this.ObjectList.Items) {
                this.BatchData->CellObjectListHead[(int)(Item.Tag)].Selected = (Item.Checked ? 1 : 0);
            }
            Result = true;
        }
        catch (CSEGeneralException E) {
            // Catches the CSEGeneralException from ParseFloat and ParseInt, whose message names
            // the failing box, e.g. HealthBox: not a number.
            MessageBox.Show(E.Message, "Batch Editor");
        }
        return Result;
    }

    /// <summary>
    /// Reset handles only check boxes, text boxes and list views, so the NPC radio, the soul-level
    /// combo and the parent button's text are restored here.
    /// </summary>
    protected override void Cleanup() {
        this.Reset(this.BatchEditBox);
        this.NPCRadio.Checked = true;
        this.SoulLevelBox.SelectedIndex = 0;
        this.EnableParentButton.Text = "NONE";
        this.BatchData = null;
    }

    private void Reset(Control Parent) {
        foreach (Control Child in Parent.Controls) {
            if ((Child is CheckBox)) {
                ((CheckBox)(Child)).Checked = false;
            }
            else if ((Child is TextBox)) {
                Child.Text = "";
            }
            else if ((Child is ListView)) {
                ((ListView)(Child)).Items.Clear();
            }
            this.Reset(Child);
        }
    }

    /// <summary>
    /// The starting direction is None, so the first click on a column sorts ascending; a repeat
    /// click on that column while ascending switches to descending.
    /// </summary>
    private void ObjectList_ColumnClick(object Sender, ColumnClickEventArgs E) {
        this.SortDirection = (((E.Column == this.SortColumn) && (this.SortDirection == SortOrder.Ascending)) ? SortOrder.Descending : SortOrder.Ascending);
        this.SortColumn = E.Column;
        // Setting ListViewItemSorter sorts the list at once: column 1, the Form ID, gets the
        // integer sorter and column 0 gets the string sorter.
        this.ObjectList.ListViewItemSorter = ((E.Column == 1) ? (System.Collections.IComparer)(new CSEListViewIntSorter(1, this.SortDirection, true)) : new CSEListViewStringSorter(0, this.SortDirection));
    }

    /// <summary>
    /// The host gets the batch data and the dialog's handle and returns the text to show; since
    /// ScrubData copies the whole struct, any EnableParent value in the data at Apply is carried
    /// through.
    /// </summary>
    private void EnableParentButton_Click(object Sender, EventArgs E) {
        this.EnableParentButton.Text = new string(GlobalFunctions.BatchRefEditor_ChooseParentReference(this.BatchData, this.BatchEditBox.Handle));
    }

    private uint GetSelectedHandle(byte ListID) {
        ListViewItem Item = GlobalFunctions.GetListViewSelectedItem(ref this.FormLists[ListID]);
        uint Result = ((Item != null) ? (uint)(Item.Tag) : 0);
        return Result;
    }

    /// <summary>
    /// float.TryParse uses the current culture; empty or unreadable text throws, and ScrubData
    /// turns that into a message box.
    /// </summary>
    private float ParseFloat(TextBox Source) {
        float Result = 0;
        if ((float.TryParse(Source.Text, out Result) == false)) {
            throw new CSEGeneralException(Source.Name + ": not a number");
        }
        return Result;
    }

    private int ParseInt(TextBox Source) {
        int Result = 0;
        if ((int.TryParse(Source.Text, out Result) == false)) {
            throw new CSEGeneralException(Source.Name + ": not a whole number");
        }
        return Result;
    }

    private T Add<T>(Control Parent, T Child, string Name, string Text) where T : Control {
        Child.Name = Name;
        Child.Text = Text;
        Parent.Controls.Add(Child);
        return Child;
    }

    /// <summary>
    /// The columns share the width evenly less 4 pixels, e.g. 260 / 2 - 4 = 126 for the object
    /// list.
    /// </summary>
    private ListView AddList(Control Parent, string Name, int Width, int Height, params string[] Columns) {
        ListView Result = this.Add(Parent, new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Size = new Size(Width, Height) }, Name, "");
        foreach (string Column in Columns) {
            Result.Columns.Add(Column, (Width / Columns.Length) - 4);
        }
        return Result;
    }

    private FlowLayoutPanel AddPage(TabControl Tabs, string Name, string Text) {
        TabPage Page = this.Add(Tabs, new TabPage(), Name + "Page", Text);
        FlowLayoutPanel Result = this.Add(Page, new FlowLayoutPanel { Dock = DockStyle.Fill }, Name + "Panel", "");
        return Result;
    }

    private void AddValues(Control Parent, string[] Labels, CheckBox[] Checks, TextBox[] Boxes) {
        for (int i = 0; (i < Labels.Length); i++) {
            string Name = Labels[i].Replace(" ", "");
            Checks[i] = this.Add(Parent, new CheckBox { Width = 100 }, Name + "Check", Labels[i]);
            if ((i < Boxes.Length)) {
                Boxes[i] = this.Add(Parent, new TextBox { Width = 70 }, Name + "Box", "");
            }
        }
    }
}
