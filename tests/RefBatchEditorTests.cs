/*
 * Drives the real dialog through the host's entry point. Open starts a Windows Forms timer whose
 * ticks run the given steps on the UI thread while the modal dialog is up. It then rethrows the
 * first failure once the dialog returns. The helpers find controls by the names the editor gives
 * them, and each test checks what Apply or Discard left in the batch data.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public unsafe class RefBatchEditorTests {

    /// <summary>
    /// DoorRef, the only REF line ending in *, is the row the tests expect to start checked.
    /// </summary>
    private static readonly string[] Cell = { "REF DoorRef 00012345 *", "REF ChestRef 00012346", "NPC Guard 00023400", "NPC Merchant 00023401", "GLOBAL GuardPay 00034500", "FACTION TownGuard 00045600", "FACTION Thieves 00045601" };

    /// <summary>Opens the editor as the host does and runs a step per timer tick.</summary>
    private static bool Open(BatchRefData* Data, params Action[] Steps) {
        Exception Failure = null;
        int Next = 0;
        // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the dialog's
        // modal loop.
        Timer Clock = new Timer { Interval = 200 };
        Clock.Tick += (Sender, E) => {
            // A tick after the last step means the dialog never closed, and that is reported as a
            // failure.
            Action Step = ((Next < Steps.Length) ? Steps[Next] : () => { throw new Exception("The dialog is still open"); });
            Next++;
            Application.OpenForms[0].BeginInvoke((Action)(() => {
                try {
                    Step();
                }
                catch (Exception Error) {
                    // The first error is kept, and forms are closed newest first, so a message box
                    // goes before the editor and the blocked call can return.
                    Failure = (Failure ?? Error);
                    foreach (Form Open in Application.OpenForms.Cast<Form>().Reverse().ToList()) {
                        Open.Close();
                    }
                }
            }));
        };
        Clock.Start();
        bool Result = GlobalFunctions.InitializeRefBatchEditor(Data);
        Clock.Stop();
        if ((Failure != null)) {
            // Rethrown only after the dialog is gone, so the error fails the test on the test's
            // own thread.
            throw Failure;
        }
        return Result;
    }

    private static T Find<T>(string Name) where T : Control {
        // Searches all descendants of the first open form, taken to be the editor; a missing name
        // throws on index 0.
        return (T)(Application.OpenForms[0].Controls.Find(Name, true)[0]);
    }

    private static void Click(string Name) {
        Find<Button>(Name).PerformClick();
    }

    private static void ShowPage(string Name) {
        Find<TabControl>("EditTabs").SelectedTab = Find<TabPage>(Name + "Page");
    }

    private static void Tick(string Name, string Value) {
        Find<CheckBox>(Name + "Check").Checked = true;
        Find<TextBox>(Name + "Box").Text = Value;
    }

    private static string[] SortBy(int Column) {
        ListView List = Find<ListView>("ObjectList");
        // OnColumnClick is protected, so reflection raises the column click the way a header click
        // would; the result is the column's text in display order.
        typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(List, new object[] { new ColumnClickEventArgs(Column) });
        return List.Items.Cast<ListViewItem>().Select(Item => Item.SubItems[Column].Text).ToArray();
    }

    [Fact]
    public void DiscardWritesNothingAndTheNextBatchStartsClean() {
        BatchRefData* Data = Host.Load(Cell);
        bool Result = Open(Data, () => {
            Find<ListView>("ObjectList").FindItemWithText("DoorRef").Checked = false;
            Tick("Scale", "2");
            Click("CancelButton");
        });
        Assert.False(Result);
        Assert.Equal(1, Data->CellObjectListHead[0].Selected);
        Assert.Equal(0u, Data->World3DData.Flags);
        Open(Host.Load(new string[] { "REF LeverRef 00012347", "NPC Guard 00023400" }), () => {
            Assert.Equal("LeverRef", Assert.Single(Find<ListView>("ObjectList").Items.Cast<ListViewItem>()).Text);
            Assert.Single(Find<ListView>("NPCList").Items);
            Assert.False(Find<CheckBox>("ScaleCheck").Checked);
            Click("CancelButton");
        });
    }

    [Fact]
    public void ColumnClicksSortByHexFormIDAndByEditorIDIgnoringCase() {
        Open(Host.Load(new string[] { "REF beta 80000001", "REF Gamma 0000000A", "REF alpha 00000100" }), () => {
            Assert.Equal(new string[] { "0000000A", "00000100", "80000001" }, SortBy(1));
            Assert.Equal(new string[] { "alpha", "beta", "Gamma" }, SortBy(0));
            Assert.Equal(new string[] { "Gamma", "beta", "alpha" }, SortBy(0));
            Click("CancelButton");
        });
    }

    [Fact]
    public void DebugPrintReachesTheHostWithItsChannel() {
        Host.Load(new string[0]);
        StringWriter Output = new StringWriter();
        Console.SetOut(Output);
        // The expected text puts the channel number in brackets before the message.
        GlobalFunctions.DebugPrintChannel4("Batch applied", true);
        Assert.Equal("[4] Batch applied", Output.ToString().Trim());
    }

    [Fact]
    public void ApplyWritesTheCheckedStatesAndOnlyTheTickedValues() {
        BatchRefData* Data = Host.Load(Cell);
        Data->World3DData.PosY = 5;
        Data->Extra.Health = 7;
        bool Result = Open(Data, () => {
            ListView List = Find<ListView>("ObjectList");
            Assert.True(List.FindItemWithText("DoorRef").Checked);
            List.FindItemWithText("DoorRef").Checked = false;
            List.FindItemWithText("ChestRef").Checked = true;
            Tick("PositionX", "1.5");
            Tick("Scale", "2");
            Tick("Count", "3");
            Find<CheckBox>("SoulLevelCheck").Checked = true;
            Find<ComboBox>("SoulLevelBox").SelectedIndex = 4;
            ShowPage("Ownership");
            Find<CheckBox>("SetOwnershipCheck").Checked = true;
            Find<ListView>("NPCList").FindItemWithText("Merchant").Selected = true;
            Find<ListView>("GlobalList").FindItemWithText("GuardPay").Selected = true;
            Click("ApplyButton");
        });
        BatchRefData._3DData World = Data->World3DData;
        Assert.True(Result);
        Assert.Equal(new int[] { 0, 1 }, new int[] { Data->CellObjectListHead[0].Selected, Data->CellObjectListHead[1].Selected });
        Assert.Equal(new float[] { 65, 1.5f, 5, 2 }, new float[] { World.Flags, World.PosX, World.PosY, World.Scale });
        Assert.Equal(new uint[] { 3, 0x23401, 0x34500 }, new uint[] { Data->Ownership.Flags, Data->Ownership.Owner, Data->Ownership.Global });
        Assert.Equal(new float[] { 17, 3, 7, 4 }, new float[] { Data->Extra.Flags, Data->Extra.Count, Data->Extra.Health, Data->Extra.SoulLevel });
    }

    [Fact]
    public void FactionOwnershipTakesTheFactionAndItsRank() {
        BatchRefData* Data = Host.Load(Cell);
        bool Result = Open(Data, () => {
            ShowPage("Ownership");
            Find<CheckBox>("SetOwnershipCheck").Checked = true;
            Find<RadioButton>("FactionRadio").Checked = true;
            Find<ListView>("FactionList").FindItemWithText("Thieves").Selected = true;
            Find<TextBox>("RankBox").Text = "2";
            Click("ApplyButton");
        });
        Assert.True(Result);
        Assert.Equal(new uint[] { 1, 0x45601, 0, 2 }, new uint[] { Data->Ownership.Flags, Data->Ownership.Owner, Data->Ownership.Global, (uint)(Data->Ownership.Rank) });
    }

    [Fact]
    public void SetParentShowsTheHostsAnswerAndTheDataHoldsIt() {
        // Picker supplies the host's answer to the parent chooser before the data is loaded.
        Host.Picker = new StringReader("ChestRef\n");
        BatchRefData* Data = Host.Load(Cell);
        Open(Data, () => {
            ShowPage("EnableParent");
            Button Parent = Find<Button>("EnableParentButton");
            Assert.Equal("NONE", Parent.Text);
            Parent.PerformClick();
            Assert.Equal("ChestRef (00012346)", Parent.Text);
            Click("ApplyButton");
        });
        Assert.Equal(0x12346u, Data->EnableParent);
    }

    [Fact]
    public void ABadNumberKeepsTheDialogOpenForCorrection() {
        BatchRefData* Data = Host.Load(Cell);
        bool Result = Open(Data, () => {
            Tick("Health", "abc");
            Click("ApplyButton");
        }, () => {
            Application.OpenForms.Cast<Form>().Single(Box => (Box.Text == "Batch Editor")).Close();
        }, () => {
            Assert.True(Application.OpenForms[0].Visible);
            Assert.Equal(0u, Data->Extra.Flags);
            Find<TextBox>("HealthBox").Text = "0.5";
            Click("ApplyButton");
        });
        Assert.True(Result);
        Assert.Equal(new float[] { 2, 0.5f }, new float[] { Data->Extra.Flags, Data->Extra.Health });
    }
}
