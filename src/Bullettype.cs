/// <summary>
/// 武器弹种：步枪（默认）与大狙。
/// </summary>
public enum Bullettype
{
    Rifle,
    Sniper
}
