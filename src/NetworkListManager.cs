using System.Runtime.InteropServices;

namespace ClipStock
{
    // Windows のネットワーク一覧サービス（COM）。Updater.IsMetered が INetworkCostManager として使う。
    // COM の無い環境では作成に失敗し、Updater はそれを従量課金として扱う
    [ComImport]
    [Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    internal class NetworkListManagerClass
    {
    }
}
