using System;

namespace Leader.Entity.TeaShop;

/// <summary>
/// Backed by Int16. Deleted is a status value, not a removal.
/// </summary>
public enum OrderStatus : Int16
{
    New = 0,        // 新規作成
    Working = 1,    // 作業中
    Finished = 2,   // 完了
    Deleted = 3,    // 削除
}
