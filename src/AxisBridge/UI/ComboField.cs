/*
 * Wraps a WinForms combo box as a field whose entries pair a shown text (Key) with a stored value
 * (Value). The items list mirrors the combo entries, shifted down by one once SetVaries has
 * inserted the varies entry at index 0. SetItems rebuilds the list and re-selects the previous
 * value. Value maps the typed or selected text back to its stored value, and SetValue maps a
 * stored value to an index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace AxisBridge.UI {
public class ComboField : Field {
  public readonly ComboBox Combo;
  readonly bool editable;
  /// <summary>
  /// Once true, it stays true, and combo index = items index + 1.
  /// </summary>
  bool variesItemPresent;
  /// <summary>
  /// Key is the text shown in the combo and Value is what Value returns; the order matches the
  /// combo entries after the optional varies entry.
  /// </summary>
  readonly List<KeyValuePair<string,string>> items = new List<KeyValuePair<string,string>>();
  public ComboField(string key, bool editable){
    Key = key; this.editable = editable;
    Combo = new ComboBox{ Dock=DockStyle.Fill,
      DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
      AutoCompleteMode = editable ? AutoCompleteMode.SuggestAppend : AutoCompleteMode.None,
      AutoCompleteSource = editable ? AutoCompleteSource.ListItems : AutoCompleteSource.None,
      MaxDropDownItems = 20 };
    Combo.SelectedIndexChanged += (s,e)=>RaiseChanged();
    // Typed text need not change the selected index, so editable combos also report text edits.
    if (editable) Combo.TextChanged += (s,e)=>RaiseChanged();
    // Mono shows an editable combo on a tab page blank when its text was set before it had a handle: set it again
    if (editable) Combo.HandleCreated += (s,e)=>{ bool ld = loading; loading = true; string t = Combo.Text; Combo.Text = t + " "; Combo.Text = t; loading = ld; };
  }
  public override Control Control { get { return Combo; } }
  public void SetItems(IEnumerable<KeyValuePair<string,string>> pairs){
    // Captured before the rebuild so the same stored value can be re-selected afterwards; null
    // while showing varies, which makes the varies entry selected again instead.
    var before = ShowsVaries ? null : Value;
    // The previous loading state is restored in finally, even if the rebuild throws.
    bool ld = loading; loading = true;
    try {
      items.Clear(); items.AddRange(pairs);
      Combo.BeginUpdate(); Combo.Items.Clear();
      if (variesItemPresent) Combo.Items.Add(Theme.VariesItem);
      foreach (var kv in items) Combo.Items.Add(kv.Key);
      Combo.EndUpdate();
      if (before != null) SetValue(before);
      else if (variesItemPresent) Combo.SelectedIndex = 0;
    } finally { loading = ld; }
  }
  public void SetItems(IEnumerable<string> values){
    SetItems(values.Select(v=> new KeyValuePair<string,string>(v, v)));
  }
  public override bool ShowsVaries {
    get {
      if (!StartedVaries) return false;
      // An editable combo also counts as varies when its text is blank, because SetVaries clears
      // the text.
      if (editable) return Combo.Text.Trim().Length == 0 || Combo.Text == Theme.VariesItem;
      return (Combo.SelectedItem as string) == Theme.VariesItem;
    }
  }
  public override string Value {
    get {
      string t = Combo.Text.Trim();
      // Ordinal match of trimmed text against shown keys; e.g. text "Steel" with pair
      // ("Steel","S235") yields "S235".
      foreach (var kv in items) if (string.Equals(kv.Key, t, StringComparison.Ordinal)) return kv.Value;
      return editable ? t : "";
    }
  }
  public override void SetValue(string value){
    value = value ?? "";
    for (int i=0;i<items.Count;i++) {
      // Stored values match case-insensitively; items[2] with the varies entry present selects
      // combo index 3.
      if (string.Equals(items[i].Value, value, StringComparison.OrdinalIgnoreCase)) {
        Combo.SelectedIndex = i + (variesItemPresent ? 1 : 0);
        return;
      }
    }
    // Unknown values survive as free text only in editable combos; otherwise the first real item
    // is selected, if there is one.
    if (editable) { Combo.SelectedIndex = -1; Combo.Text = value; }
    else if (Combo.Items.Count > (variesItemPresent ? 1 : 0)) Combo.SelectedIndex = variesItemPresent ? 1 : 0;
  }
  protected override void SetVaries(){
    if (!variesItemPresent){ variesItemPresent = true; Combo.Items.Insert(0, Theme.VariesItem); }
    Combo.SelectedIndex = 0;
    if (editable) Combo.Text = "";
  }
}
}
