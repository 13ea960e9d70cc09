/*
 * Edits a member end release as a preset (fixed, pinned, semi-pinned) or as custom six-value
 * strings for the start and the end. Value turns the selection into a keyword or a "start=...;
 * end=..." string, and SetValue parses such text back into the controls. An optional varies entry
 * at index 0 shifts every preset by one, and PresetIndex removes that shift. UpdateCustom shows
 * the custom panel only for the custom preset and must follow every change of selection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AxisBridge.Attributes;
namespace AxisBridge.UI {
public class ReleaseField : Field {
  readonly ComboBox preset;
  readonly CueTextBox start, end;
  readonly TableLayoutPanel panel;
  readonly TableLayoutPanel custom;
  bool variesItem;
  /// <summary>
  /// Six stiffnesses in the cue order x, y, z, xx, yy, zz: all rigid here, and yy and zz released
  /// in PinSix.
  /// </summary>
  const string RigidSix = "1e10,1e10,1e10,1e10,1e10,1e10";
  const string PinSix   = "1e10,1e10,1e10,1e10,0,0";
  /// <summary>
  /// The order must match the PresetIndex cases in Value and SetValue.
  /// </summary>
  static readonly string[] Labels = {
    "Fixed - rigid at both ends", "Pinned - free bending (yy, zz) at both ends",
    "Semi-pinned - 1 kNm/rad bending at both ends", "Custom - per end and per DOF" };
  public ReleaseField(){
    Key = "Ax_Release";
    preset = new ComboBox{ Dock=DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    preset.Items.AddRange(Labels); preset.SelectedIndex = 0;
    start = new CueTextBox{ Dock=DockStyle.Fill, Cue="x, y, z, xx, yy, zz", Text=PinSix };
    end   = new CueTextBox{ Dock=DockStyle.Fill, Cue="x, y, z, xx, yy, zz", Text=PinSix };
    custom = new TableLayoutPanel{ Dock=DockStyle.Fill, ColumnCount=2, AutoSize=true, Margin=new Padding(0) };
    custom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
    custom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    custom.Controls.Add(new Label{ Text="Start", AutoSize=true, Anchor=AnchorStyles.Left }, 0, 0);
    custom.Controls.Add(start, 1, 0);
    custom.Controls.Add(new Label{ Text="End", AutoSize=true, Anchor=AnchorStyles.Left }, 0, 1);
    custom.Controls.Add(end, 1, 1);
    custom.Controls.Add(Theme.Hint("0 = released, 1e10 = rigid, anything between = semi-rigid [kN/m, kNm/rad]. Start/end follow the Rhino curve direction."), 1, 2);
    panel = new TableLayoutPanel{ Dock=DockStyle.Fill, ColumnCount=1, AutoSize=true, Margin=new Padding(0) };
    panel.Controls.Add(preset, 0, 0); panel.Controls.Add(custom, 0, 1);
    preset.SelectedIndexChanged += (s,e)=>{ UpdateCustom(); RaiseChanged(); };
    start.TextChanged += (s,e)=>RaiseChanged();
    end.TextChanged += (s,e)=>RaiseChanged();
    UpdateCustom();
  }
  public override Control Control { get { return panel; } }
  /// <summary>
  /// -1 when the varies entry is selected, which is what ShowsVaries tests.
  /// </summary>
  int PresetIndex { get { return preset.SelectedIndex - (variesItem ? 1 : 0); } }
  public override bool ShowsVaries { get { return StartedVaries && PresetIndex < 0; } }
  void UpdateCustom(){ custom.Visible = (PresetIndex == 3); }
  public override string Value {
    get {
      switch (PresetIndex) { case 0: return "fix"; case 1: return "pin"; case 2: return "semi-pin";
        case 3: return "start=" + start.Text.Trim() + "; end=" + end.Text.Trim(); default: return ""; }
    }
  }
  public override void SetValue(string value){
    // Keywords compare trimmed and lower-cased, so empty input selects Fixed.
    string v = (value ?? "").Trim(); string l = v.ToLowerInvariant();
    int o = variesItem ? 1 : 0;
    if (l == "" || l == "fix" || l == "fixed") preset.SelectedIndex = o;
    else if (l == "pin" || l == "pinned") preset.SelectedIndex = o + 1;
    else if (l == "semi-pin" || l == "semipin") preset.SelectedIndex = o + 2;
    else {
      // Any other text is treated as custom, with "start"/"s" and "end"/"e" keys.
      var f = AttrReader.ParseFields(v);
      string s, e; bool hasS = f.TryGetValue("start", out s) || f.TryGetValue("s", out s);
      bool hasE = f.TryGetValue("end", out e) || f.TryGetValue("e", out e);
      // With no end keys, the whole text applies to both ends.
      if (!hasS && !hasE) { s = v; e = v; }
      // With only one end given, the other end becomes rigid; e.g. "start=1e10,1e10,1e10,1e10,0,0"
      // leaves end = RigidSix.
      start.Text = hasS || !hasE ? s : RigidSix;
      end.Text   = hasE || !hasS ? e : RigidSix;
      preset.SelectedIndex = o + 3;
    }
    // SelectedIndexChanged does not fire when the index is unchanged, so the panel visibility is
    // synced here explicitly.
    UpdateCustom();
  }
  protected override void SetVaries(){
    if (!variesItem){ variesItem = true; preset.Items.Insert(0, Theme.VariesItem); }
    preset.SelectedIndex = 0; UpdateCustom();
  }
}
}
