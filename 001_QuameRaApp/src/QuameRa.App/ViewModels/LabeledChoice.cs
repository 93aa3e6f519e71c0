namespace QuameRa.App.ViewModels
{
    /// <summary>
    /// Generic (Value, Label) pair for combobox bindings. XAML can't reference
    /// System.ValueTuple (no namespace/assembly = XAML namespace mapping), so
    /// the dropdown option lists are exposed as IReadOnlyList&lt;LabeledChoice&lt;T&gt;&gt;
    /// with DisplayMemberPath="Label" and SelectedValuePath="Value".
    /// </summary>
    public sealed record LabeledChoice<T>(T Value, string Label)
    {
        /// <summary>
        /// Without this override the record's generated ToString would show both fields, not just
        /// Label.
        /// </summary>
        public override string ToString() => Label;
    }
}
