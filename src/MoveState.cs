/// <summary>
/// 移动状态：PlayerController 同步，WeaponManager 以 Standing 判断站立射击（与 Idle 同值）。
/// </summary>
public enum MoveState
{
    Idle,
    Walk,
    Run,
    Standing = Idle
}
