/*
 * Each test builds a fresh root folder holding a small KSP install, an empty MyPack add-on folder,
 * and a settings file that names the install. The install has one part, one stock tech, and the
 * core colony nodes. Dialogs are replaced so the tests need no user. Ask records every question
 * and returns the answer field, and ChooseFolder is set to return the wanted folder. Buttons are
 * pressed by name. The static GameCatalog.Current and GameCatalog.Project are read afterwards to
 * see what the window did. Dispose answers No to any save question asked while closing, then
 * deletes the root.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ColonyAddonCreator;
using Xunit;

// Jobs C1 to C11 through the Add-on Creator's main window, on a small KSP folder and add-on folder written here.
public class MainFormTests : IDisposable
{
    readonly string root = Disk.Dir();
    readonly string ksp, addon;
    readonly MainForm form;
    string asked = "";
    DialogResult answer = DialogResult.Yes;

    public MainFormTests()
    {
        ksp = Path.Combine(root, "KSP");
        addon = Path.Combine(root, "MyPack");
        Disk.Write(root, "KSP/GameData/Squad/Parts/part.cfg", "PART\n{\nname = test_Part\n}",
            "KSP/GameData/Squad/Resources/TechTree.cfg", "TechTree\n{\nRDNode\n{\nid = start\ntitle = Start\n}\n}",
            "KSP/GameData/ConstellationColonies/Core.cfg", "COLONY_RESOURCE\n{\nname = Ore\n}\n"
            + "COLONY_STRUCTURE\n{\nname = Workshop\ncategory = Production\n}\nCOLONY_TECH\n{\nid = hydroponics\n}",
            "settings.txt", ksp);
        Directory.CreateDirectory(addon);
        // This must be set before the form is built, because a starting form reads the saved KSP
        // folder, as C1 shows.
        MainForm.SettingsFile = Path.Combine(root, "settings.txt");
        form = new MainForm();
        form.Ask = (text, buttons) => { asked += text + "\n"; return answer; };
        form.Show();
    }

    public void Dispose()
    {
        answer = DialogResult.No;
        form.Close();
        form.Dispose();
        Directory.Delete(root, true);
    }

    T Find<T>(string name, string page = null) where T : Control
    {
        // With a page name, the page is found first and searched alone. This matters because
        // several pages use the same control names, such as "Add", "grid" and "list".
        Control within = page == null ? form : form.Controls.Find(page, true)[0];
        return (T)within.Controls.Find(name, true)[0];
    }

    void Click(string name, string page = null)
    {
        // PerformClick does nothing on a button that can't be selected, and a button on a hidden
        // tab can't be, so its tab is selected first.
        if (page != null) ((TabControl)Find<TabPage>(page).Parent).SelectedTab = Find<TabPage>(page);
        Find<Button>(name, page).PerformClick();
    }

    void Open(string folder)
    {
        form.ChooseFolder = title => folder;
        Click("Open folder...");
    }

    object Picked(string page) { return Find<PropertyGrid>("grid", page).SelectedObject; }

    static string[] Choices(object item, string property)
    {
        // These are the choices the property's TypeConverter gives the PropertyGrid dropdown.
        return TypeDescriptor.GetProperties(item)[property].Converter.GetStandardValues().Cast<string>().ToArray();
    }

    // Mouse clicks and paints come from the display; here they are raised on the control itself.
    static void Raise(Control c, string method, EventArgs e)
    {
        // OnMouseClick and OnPaint are protected, so they are called through reflection.
        c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
    }

    [Fact]
    public void C1_StartFindsTheSavedKspAndScansIt()
    {
        Assert.Equal(ksp, GameCatalog.Current.KspPath);
        Assert.Contains(ksp, Find<Label>("ksp").Text);
        // The installed part test_Part is found by its dotted spelling.
        Assert.True(GameCatalog.Current.PartExists("test.Part"));
        Assert.Equal("Start (start)", GameCatalog.Current.TechTitle("start"));
        Assert.Contains("hydroponics", GameCatalog.Current.ColonyTechIds(null));
        string owner;
        Assert.True(GameCatalog.Current.OtherStructureOwner("Workshop", "", out owner));
    }

    [Fact]
    public void C2_KspFolderChosenByHandIsScannedAndRemembered()
    {
        string other = Path.Combine(root, "KSP2");
        Disk.Write(root, "KSP2/GameData/Squad/p.cfg", "PART\n{\nname = other\n}");
        form.ChooseFolder = title => other;
        Click("KSP folder...");
        Assert.True(GameCatalog.Current.PartExists("other"));
        // With the path cleared, a new form can only get the path back from the saved settings.
        GameCatalog.Current.KspPath = "";
        using (new MainForm()) Assert.Equal(other, GameCatalog.Current.KspPath);
    }

    [Fact]
    public void C3_OpenReadsEveryColonyNodeAndTellsThePickers()
    {
        Disk.Write(root, "MyPack/Parts/a.cfg", "COLONY_STRUCTURE\n{\nname = MyPack_Dome\n}\nCOLONY_TECH\n{\nid = MyPack_Domes\n}");
        Open(addon);
        // A structure with no title uses its name as its title in the list.
        Assert.Equal("MyPack_Dome  (MyPack_Dome)", Find<ListBox>("list", "Structures").Items.Cast<object>().Single().ToString());
        // The ColonyTech picker includes tech ids from the add-on just opened.
        Assert.Contains("MyPack_Domes", Choices(new StructureDef(), "ColonyTech"));
        Directory.CreateDirectory(Path.Combine(root, "Fresh"));
        Open(Path.Combine(root, "Fresh"));
        Assert.Empty(GameCatalog.Project.Structures);
        // A folder with no add-on file takes its folder name as the title.
        Assert.Equal("Fresh", Find<TextBox>("Title").Text);
    }

    [Fact]
    public void C4_AddonTabEditsTheHead()
    {
        Open(addon);
        // A text box edit reaches the project at once, before any save.
        Find<TextBox>("Author").Text = "Jeb";
        Find<TextBox>("Needs Core version").Text = "0.27";
        Assert.Contains("author = Jeb", GameCatalog.Project.ToCfgText());
        Assert.Contains("minCoreVersion = 0.27", GameCatalog.Project.ToCfgText());
    }

    [Fact]
    public void C5_ResourcesAddEditRemove()
    {
        Open(addon);
        Click("Add", "Resources");
        // Add selects the new item in the grid.
        Assert.Same(GameCatalog.Project.Resources.Single(), Picked("Resources"));
        Assert.Contains("General", Choices(Picked("Resources"), "Category"));
        Click("Remove", "Resources");
        Assert.Empty(GameCatalog.Project.Resources);
        Assert.Null(Picked("Resources"));
    }

    [Fact]
    public void C6_StructuresAddDuplicateEditRemoveWithPickers()
    {
        Disk.Write(root, "MyPack/Models/dome.mu", "");
        Open(addon);
        Click("Add", "Structures");
        var s = (StructureDef)Picked("Structures");
        s.Inputs.Add(new Flow("Ore", 2));
        Click("Duplicate", "Structures");
        var copy = GameCatalog.Project.Structures[1];
        Assert.Same(copy, Picked("Structures"));
        // Duplicate gives the copy its own Inputs list, so editing one doesn't change the other.
        Assert.NotSame(s.Inputs, copy.Inputs);
        Assert.Equal("Ore 2", copy.Inputs.Single().ToString());
        Assert.Contains("test.Part", Choices(s, "Part"));
        // The Model picker offers the add-on's .mu files without their extension.
        Assert.Contains("MyPack/Models/dome", Choices(s, "Model"));
        Assert.Contains("start", Choices(s, "TechRequired"));
        Assert.Contains("Ore", Choices(s.Inputs[0], "Resource"));
        Click("Remove", "Structures");
        // Remove takes the picked item, which is the copy, and keeps the original.
        Assert.Same(s, GameCatalog.Project.Structures.Single());
    }

    [Fact]
    public void C7_ReskinsAddRemoveWithTheBuildingPicker()
    {
        Open(addon);
        Click("Add", "Structures");
        Click("Add", "Reskins");
        string[] buildings = Choices(Picked("Reskins"), "Structure");
        Assert.Contains("Workshop", buildings);
        // A structure just added in this add-on, with its default name, is offered next to the
        // installed Workshop.
        Assert.Contains("NewStructure", buildings);
        Click("Remove", "Reskins");
        Assert.Empty(GameCatalog.Project.Reskins);
    }

    [Fact]
    public void C8_TechTreeNodesAndThePreview()
    {
        Open(addon);
        Click("Add", "Tech tree");
        var first = (TechDef)Picked("Tech tree");
        first.Parents = "hydroponics";
        Click("Duplicate", "Tech tree");
        var copy = GameCatalog.Project.Techs[1];
        Assert.Equal("hydroponics", copy.Parents);
        var preview = Find<Panel>("preview");
        // Cells are 150 by 56 from (10, 30): an empty spot in column 3, row 2 places the picked node there.
        Raise(preview, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10 + 3 * 150 + 5, 30 + 2 * 56 + 5, 0));
        Assert.False(copy.AutoPosition);
        Assert.Equal(new[] { 3f, 2f }, new[] { copy.Column, copy.Row });
        // The first node sits right of its parent, in column 1; clicking it picks it.
        Raise(preview, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10 + 150 + 60, 30 + 20, 0));
        Assert.Same(first, Picked("Tech tree"));
        copy.Id = "MyPack_B";
        copy.Parents = first.Id;
        // The two nodes now name each other as parents, which makes a loop.
        first.Parents = copy.Id;
        using (var bmp = new Bitmap(800, 300))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            Raise(preview, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 800, 300)));
            // (468, 150) lies inside the copy's box at column 3, row 2. (460, 162) lies on that
            // cell's left edge, which is red because the copy is on the loop.
            Assert.Equal(Color.LightSkyBlue.ToArgb(), bmp.GetPixel(10 + 450 + 8, 30 + 112 + 8).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(10 + 450, 30 + 112 + 20).ToArgb());
        }
    }

    [Fact]
    public void C9_CheckListsTheValidatorsIssues()
    {
        Open(addon);
        Click("Add", "Structures");
        Click("Check");
        // A new structure is titled "New Structure" and named NewStructure, and it has no part
        // yet.
        Assert.Contains("ERROR    'New Structure' (NewStructure): set a Part (or your own Model) so it has a look.",
            Find<ListBox>("issues").Items.Cast<object>().Select(i => i.ToString()));
    }

    [Fact]
    public void C10_SaveDisablesOtherFilesAndChangesAreAskedAbout()
    {
        Disk.Write(root, "MyPack/Old.cfg", "COLONY_RESOURCE\n{\nname = MyPack_Gel\n}");
        Open(addon);
        AddonProject open = GameCatalog.Project;
        Find<TextBox>("Title").Text = "Gel Pack";
        answer = DialogResult.Cancel;
        Open(addon);
        // Cancel on the unsaved-changes question keeps the open project.
        Assert.Same(open, GameCatalog.Project);
        answer = DialogResult.Yes;
        Click("Save");
        // Save asks about Old.cfg before disabling it, and the answer is Yes.
        Assert.Contains("Old.cfg", asked);
        Assert.True(File.Exists(Path.Combine(addon, "Old.cfg.disabled")));
        Open(addon);
        Assert.Equal("Gel Pack", GameCatalog.Project.Title);
        // The resource from Old.cfg now comes from the main file, since Old.cfg is disabled.
        Assert.Equal("MyPack_Gel", GameCatalog.Project.Resources.Single().Name);
        Find<TextBox>("Title").Text = "Changed";
        answer = DialogResult.Cancel;
        asked = "";
        form.Close();
        Assert.Contains("Save the changes", asked);
        // Cancel on the closing question keeps the window open.
        Assert.True(form.Visible);
    }

    [Fact]
    public void C11_InstallCopiesTheAddonIntoGameData()
    {
        Open(addon);
        Click("Add", "Structures");
        Click("Install");
        // The copy goes into GameData under the add-on folder's name.
        Assert.True(File.Exists(Path.Combine(ksp, "GameData", "MyPack", "ColonyAddon.cfg")));
        string owner;
        // After the install, the catalog lists the new structure as owned by an installed folder.
        Assert.True(GameCatalog.Current.OtherStructureOwner("NewStructure", "", out owner));
    }
}
