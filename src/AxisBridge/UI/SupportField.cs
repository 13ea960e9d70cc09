/*
 * Edits a support condition as a preset or as six custom stiffnesses, using the same varies-offset
 * pattern as the release field. Labels and Values are parallel arrays. A null entry in Values
 * marks the custom preset, whose value comes from the text box. The constructor flag only chooses
 * the units hint.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AxisBridge.Attributes;
namespace AxisBridge.UI {
public class SupportField : Field {
  public SupportField(bool lineSupport){
    Key = "Ax_Support";
    preset = new ComboBox{ Dock=DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    preset.Items.AddRange(Labels); preset.SelectedIndex = 0;
    customBox = new CueTextBox{ Dock=DockStyle.Fill, Cue="kx, ky, kz, kxx, kyy, kzz", Text="1e10,1e10,1e10,0,0,0" };
    hint = Theme.Hint(lineSupport
      ? "Global directions. Per metre of line: kN/m/m (translations), kNm/rad/m (rotations). 1e10 = rigid, 0 = free."
      : "Global directions. kN/m (translations), kNm/rad (rotations). 1e10 = rigid, 0 = free.");
    panel = new TableLayoutPanel{ Dock=DockStyle.Fill, ColumnCount=1, AutoSize=true, Margin=new Padding(0) };
    panel.Controls.Add(preset, 0, 0); panel.Controls.Add(customBox, 0, 1); panel.Controls.Add(hint, 0, 2);
    preset.SelectedIndexChanged += (s,e)=>{ UpdateCustom(); RaiseChanged(); };
    customBox.TextChanged += (s,e)=>RaiseChanged();
    UpdateCustom();
  }
  readonly ComboBox preset;
  readonly CueTextBox customBox;
  readonly TableLayoutPanel panel;
  readonly Control hint;
  bool variesItem;
  static readonly string[] Labels = { "None", "Pinned - translations fixed, rotations free",
    "Fixed - all 6 DOFs fixed", "Roller - vertical (Z) fixed only", "Custom - 6 stiffnesses" };
  /// <summary>
  /// Index 4 is null, so Value falls through to the custom text box.
  /// </summary>
  static readonly string[] Values = { "", "pinned", "fixed", "roller-z", null };
  public override Control Control { get { return panel; } }
  int PresetIndex { get { return preset.SelectedIndex - (variesItem ? 1 : 0); } }
  public override bool ShowsVaries { get { return StartedVaries && PresetIndex < 0; } }
  /// <summary>
  /// The hint explains custom stiffness units, so it is shown and hidden together with the box.
  /// </summary>
  void UpdateCustom(){ bool c = PresetIndex == 4; customBox.Visible = c; hint.Visible = c; }
  public override string Value {
    // E.g. PresetIndex 2 gives "fixed", and 4 gives the trimmed box text.
    get { int i = PresetIndex; if (i < 0) return ""; return Values[i] ?? customBox.Text.Trim(); }
  }
  public override void SetValue(string value){
    string v = (value ?? "").Trim(); string l = v.ToLowerInvariant();
    int o = variesItem ? 1 : 0;
    // Null input becomes "" and selects None, so value is non-null in the custom branch.
    if (l == "" || l == "-") preset.SelectedIndex = o;
    else if (l == "pinned" || l == "pin") preset.SelectedIndex = o + 1;
    else if (l == "fixed" || l == "fix") preset.SelectedIndex = o + 2;
    else if (l == "roller-z" || l == "rollerz" || l == "roller") preset.SelectedIndex = o + 3;
    else { customBox.Text = value.Trim(); preset.SelectedIndex = o + 4; }
    UpdateCustom();
  }
  protected override void SetVaries(){
    // The varies entry is inserted only once, so repeated calls do not stack entries.
    if (!variesItem){ variesItem = true; preset.Items.Insert(0, Theme.VariesItem); }
    preset.SelectedIndex = 0;
    UpdateCustom();
  }
}
}
