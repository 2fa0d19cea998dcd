namespace DalbeLix.Wpf.Models;

/// <summary>下拉选项；WPF 显示文本，后端保存稳定的枚举值。</summary>
public sealed class OptionItem<T>
{
    public string Text { get; private set; }
    public T Value { get; private set; }
    public OptionItem(string text, T value) { Text = text; Value = value; }
    /// <summary>
    /// Controls without a display path then show the label, not the type name.
    /// </summary>
    public override string ToString() { return Text; }
}

/// <summary>AI 波形颜色选项。真实 Brush 属性不能跨线程序列化，因此入口保存为颜色值对象。</summary>
public sealed class AiColorOption
{
    public string Value { get; private set; }
    public AiColorOption(string value) { Value = value; }
    /// <summary>
    /// Controls show the stored colour value directly.
    /// </summary>
    public override string ToString() { return Value; }
}
