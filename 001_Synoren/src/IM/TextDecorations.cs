namespace Synoren.IM {
namespace MSN {
/// <summary>
/// The members are separate bits that combine, e.g. Bold | Underline is 5.
/// </summary>
[System.Flags]
public enum TextDecorations {None=0,
Bold=1,
Italic=2,
Underline=4,
Strike=8
}
}//namespace: MSN
}//namespace: Synoren.IM
