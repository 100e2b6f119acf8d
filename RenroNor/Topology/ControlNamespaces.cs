// MainWindow_LogReplay_Control.cs と MainWindow_Function_Command.cs が using で取り込む名前空間。
// 中身は使われていないが、using には名前空間が存在している必要があるため、
// それぞれに空のクラスを1つずつ置く。
// (System.Windows.Controls の型名 ToolTip, Progress などとぶつかる名前は使わない)

namespace RenroNor.Control
{
    /// <summary>
    /// 名前空間 RenroNor.Control の存在のためのクラス
    /// </summary>
    internal static class ControlNamespaceMarker
    {
    }
}

namespace RenroNor.Control.Progress
{
    /// <summary>
    /// 名前空間 RenroNor.Control.Progress の存在のためのクラス
    /// </summary>
    internal static class ProgressNamespaceMarker
    {
    }
}

namespace RenroNor.Control.Toast
{
    /// <summary>
    /// 名前空間 RenroNor.Control.Toast の存在のためのクラス
    /// </summary>
    internal static class ToastNamespaceMarker
    {
    }
}

namespace RenroNor.Control.ToolTip
{
    /// <summary>
    /// 名前空間 RenroNor.Control.ToolTip の存在のためのクラス
    /// </summary>
    internal static class ToolTipNamespaceMarker
    {
    }
}
