/// <summary>
/// 武器状态机：空手 → 拔枪中 → 持枪 → 收枪中 / 换弹中。
/// </summary>
public enum WeaponState
{
    Unarmed,
    GunArming,
    Armed,
    Holstering,
    Reloading
}
