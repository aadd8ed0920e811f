/*
 * Presents the local player's HUD. Update eases the crosshair offset that ExpandCrosshair adds
 * back to zero, moves both aim images by it, and runs the chat fade. BindToWeapon subscribes to
 * the current weapon's synced ammo so the ammo text refreshes on each change. The damage flash and
 * the invincibility bar run as async loops that a newer call replaces, the first through
 * cancellation and the second through a run counter. The chat box stays opaque while typing or for
 * a while after activity, then fades.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.AddressableAssets;
using FishNet.Object.Synchronizing;

/// <summary>
/// 此脚本专门负责处理跟玩家界面 (HUD/UI) 相关的表现。
/// 它被设计为纯组件，挂载到作为独立 UI 存在的 Canvas 面板上。
/// 即：HealthText, AmmoText, AimImage 和 AimGunImage 。
/// 此外，它还负责处理范围性的工具，比如开场战术简报。
/// </summary>
public class UIManager : MonoBehaviour
{
    [Header("核心战斗 UI")]
    [SerializeField] private Image AimImage;
    [SerializeField] private Image AimGunImage;
    [SerializeField] private TextMeshProUGUI AmmoText;
    [SerializeField] private TextMeshProUGUI HealthText;

    [Header("狙击枪专属 UI")]
    [SerializeField] private GameObject SniperScopeImage;

    [Header("红点准心物理抖动")]
    [Tooltip("UI抖动放大倍数（因为摄像机的世界坐标角度和屏幕的 2D 像素单位不同，需要乘个系数放大视觉感）")]
    public float uiRecoilMultiplier = 10f;
    [Tooltip("红点弹簧弹回屏幕正中心的速度")]
    public float dotReturnSpeed = 25f;
    
    // 当前准心相对屏幕中心的视觉偏移量
    private Vector2 _currentDotOffset = Vector2.zero;

    [Header("受击反馈 UI")]
    [SerializeField] private Image damageOverlay;
    /// <summary>
    /// Owned by PlayDamageVisual, which cancels and disposes it before replacing it, so at most one
    /// fade runs.
    /// </summary>
    private CancellationTokenSource _damageFadeCts;

    [Header("无敌进度条 UI")]
    [SerializeField] private GameObject invincibilityPanel;      // 进度条面板
    [SerializeField] private Image invincibilityProgressBar;     // 进度条图片
    /// <summary>
    /// Each countdown takes the next number. A loop keeps running, and may hide the panel, only
    /// while its number is still the latest.
    /// </summary>
    private int _invincibilityRun; // 最新一次倒计时的编号

    private string briefingPanelAddress = "BriefingPanel"; // Addressables 名字/标签
    
    // 记录绑定的武器，用来取当前后备弹药
    private Weapon _boundWeapon;

    private Vector2 _baseAimPos;
    private Vector2 _baseGunAimPos;

    private void Awake()
    {
        ShowTacticalBriefing();
        
        // 记录 UI 原始位置
        if (AimImage != null) _baseAimPos = AimImage.rectTransform.anchoredPosition;
        // The base positions are captured once, so Update always offsets from the layout position
        // and offsets never accumulate into it.
        if (AimGunImage != null) _baseGunAimPos = AimGunImage.rectTransform.anchoredPosition;
    }

    private void Update()
    {
        // 平滑回弹准星位置
        if (AimImage != null && AimImage.gameObject.activeInHierarchy)
        {
            // The Lerp factor is deltaTime times dotReturnSpeed. At 60 fps with 25 that is about
            // 0.42, so roughly 42% of the offset is removed each frame. The offset only decays
            // while AimImage is active.
            _currentDotOffset = Vector2.Lerp(_currentDotOffset, Vector2.zero, Time.deltaTime * dotReturnSpeed);
            AimImage.rectTransform.anchoredPosition = _baseAimPos + _currentDotOffset;
        }

        // 让准星框跟随红点抖动
        if (AimGunImage != null && AimGunImage.gameObject.activeInHierarchy)
        {
            // The gun frame reuses the dot's offset without changing it.
            AimGunImage.rectTransform.anchoredPosition = _baseGunAimPos + _currentDotOffset;
        }

        HandleChatVisibility();
    }

    // 准心扩散 UI 等同于操控枪械的射击后坐力回弹，形成强烈的射击手感。
    public void ExpandCrosshair(float weaponRecoilX, float weaponRecoilY)
    {
        // 把三维世界物理偏转（X上仰，Y水平偏转）映射到二维屏幕（左右 X 与上下 Y）
        // UI左右偏移 = 枪口水平偏转(Y) 
        // UI上下偏移 = 枪口上仰(X) 的 20%~100% 大小
        float uiRandomX = UnityEngine.Random.Range(-weaponRecoilY, weaponRecoilY) * uiRecoilMultiplier;
        // With recoil X 2, Y 1 and multiplier 10, the dot moves sideways by -10 to 10 and upward
        // by 4 to 20. Offsets from rapid shots add up before they decay.
        float uiRandomY = UnityEngine.Random.Range(weaponRecoilX * 0.2f, weaponRecoilX) * uiRecoilMultiplier;
        
        _currentDotOffset += new Vector2(uiRandomX, uiRandomY);
    }

    // 绑定当前持有的武器，订阅其弹药变化以刷新 UI
    public void BindToWeapon(Weapon weapon)
    {
        // 解绑旧武器事件
        if (_boundWeapon != null)
        {
            // Unsubscribing first means that binding the same weapon again leaves a single
            // handler, and the old weapon stops updating this HUD.
            _boundWeapon.currentAmmo.OnChange -= OnAmmoChanged;
        }

        _boundWeapon = weapon;

        // 绑定新武器事件
        _boundWeapon.currentAmmo.OnChange += OnAmmoChanged;
        
        // 强制刷新一次（换枪时瞬间拿到当前枪的最新弹药量）
        UpdateAmmoUI(_boundWeapon.currentAmmo.Value);
    }

    private void OnAmmoChanged(int prev, int next, bool asServer)
    {
        // Only the client-side change callback refreshes the text, so a host that runs both sides
        // updates once per change.
        if (!asServer)
        {
            UpdateAmmoUI(next);
        }
    }

    // 更新弹药 UI 显示
    public void UpdateAmmoUI(int current)
    {
        if (!AmmoText || !_boundWeapon) return;

        int reserve = _boundWeapon.totalReserveAmmo.Value;  // 后备弹药

        // 弹匣弹药不高于容量的 20% 时显示红色
        int threshold = Mathf.Max(1, Mathf.FloorToInt(_boundWeapon.maxMagazineAmmo * 0.2f));
        // With a 30-round magazine the threshold is 6, so 6 shows red and 7 shows white. Small
        // magazines still get a threshold of at least 1.
        if (current <= threshold) {
            AmmoText.color = Color.red;
        } else {
            AmmoText.color = Color.white;
        }

        // 使用富文本缩小后备弹药的字号，突出当前弹匣弹药
        AmmoText.text = $"{current} <size=60%>/ {reserve}</size>";
    }

    public void UpdateWeaponVisibility(bool visible)
    {
        if (AimImage) AimImage.gameObject.SetActive(visible);
        if (AmmoText) AmmoText.gameObject.SetActive(visible);
    }

    public void WeaponAimingVisibility(bool visible)
    {
        if (AimGunImage) AimGunImage.gameObject.SetActive(visible);
    }

    /// <summary>
    /// 专属开镜开合方法，控制根节点 SniperScopeOverlay 的显隐
    /// </summary>
    public void SniperAimingVisibility(bool visible)
    {
        if (SniperScopeImage) SniperScopeImage.SetActive(visible);
    }

    public void UpdateHealthVisibility(bool visible)
    {
        if (HealthText) HealthText.gameObject.SetActive(visible);
    }

    public void UpdateHealthDisplay(int currentHealth)
    {
        if (HealthText != null)
        {
            // Health at 30 or below turns red, and the text always shows 100 as the maximum.
            HealthText.color = currentHealth <= 30 ? Color.red : Color.white;
            HealthText.text = $"{currentHealth} / 100";
        }
    }

    // 开局战术简报 UI (从 Addressables 加载独立面板)
    public void ShowTacticalBriefing()
    {
        // Fire-and-forget. Awake calls this, so each UIManager spawns one briefing panel under
        // itself once the Addressables load completes.
        LoadAndShowBriefingAsync().Forget();
    }

    private async UniTaskVoid LoadAndShowBriefingAsync()
    {
        // 将面板缩放复原为 1
        GameObject briefingPanel = await Addressables.InstantiateAsync(briefingPanelAddress, transform);
        briefingPanel.transform.localScale = Vector3.one;
    }



    // 受击反馈 UI
    public void PlayDamageVisual()
    {
        if (damageOverlay != null)
        {
            if (_damageFadeCts != null)
            {
                // Cancelling stops the running fade, so a new hit restarts the flash at full
                // strength instead of running two loops on one overlay.
                _damageFadeCts.Cancel();
                _damageFadeCts.Dispose();
            }

            // Linked to the destroy token: it also cancels on destroy, so the loop stops before
            // touching a destroyed overlay, and disposing it on the next hit unhooks it from that token.
            _damageFadeCts = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());

            FadeDamageOverlayAsync(_damageFadeCts.Token).Forget();
        }
    }

    private async UniTaskVoid FadeDamageOverlayAsync(CancellationToken token)
    {
        float maxAlpha = 0.15f;  // 最大红色不透明度
        float fadeSpeed = 0.5f;  // 红屏褪去的速度
        float currentAlpha = maxAlpha;

        damageOverlay.color = new Color(1f, 0f, 0f, maxAlpha);

        try
        {
            while (currentAlpha > 0)
            {
                // At 0.5 alpha per second, the flash fades from 0.15 to zero in about 0.3 s.
                currentAlpha -= Time.deltaTime * fadeSpeed;
                damageOverlay.color = new Color(1f, 0f, 0f, currentAlpha);
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }

            // The last step can go below zero, so the color is set to exactly transparent here.
            damageOverlay.color = new Color(1f, 0f, 0f, 0f);
        }
        catch (OperationCanceledException)
        {
            // 发生覆盖时静默退出
        }
    }

    // 【无敌进度条特效 UI】
    /// <summary>
    /// 显示无敌进度条并启动倒计时。
    /// </summary>
    public void ShowInvincibilityUI(float duration)
    {
        if (invincibilityPanel != null && invincibilityProgressBar != null)
        {
            // 每次调用启动新的倒计时并接管显示，旧的倒计时随即退出且不再隐藏面板
            UpdateInvincibilityBarAsync(duration, this.GetCancellationTokenOnDestroy()).Forget();
        }
    }

    private async UniTaskVoid UpdateInvincibilityBarAsync(float duration, CancellationToken token)
    {
        // Incrementing before the loop makes any older countdown see a mismatch on its next check
        // and end without hiding the panel.
        int run = ++_invincibilityRun;
        invincibilityPanel.SetActive(true);
        invincibilityProgressBar.fillAmount = 1f;

        float timer = duration;

        try
        {
            // A duration of zero or less skips the loop, and the finally block hides the panel at
            // once.
            while (timer > 0f && run == _invincibilityRun)
            {
                timer -= Time.deltaTime;
                // The fill shows the remaining time: with a duration of 3, it is 0.5 after 1.5 s.
                invincibilityProgressBar.fillAmount = timer / duration;
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }
        }
        catch (OperationCanceledException)
        {
            // 被覆盖时静默退出
        }
        finally
        {
            // Runs both on normal end and on cancel; the check covers a panel that is already
            // destroyed, and a newer countdown keeps the panel.
            if (invincibilityPanel != null && run == _invincibilityRun) invincibilityPanel.SetActive(false);
        }
    }

    // 1. 聊天框自动隐藏参数
    public float chatDisplayTime = 5f;       // 聊天记录最后更新时的停留时间（5秒）
    public float chatFadeSpeed = 2f;         // 淡出速度控制
    [Header("聊天框自动隐藏配置")]
    public CanvasGroup chatCanvasGroup;      // 绑定的是你的聊天框容器的 CanvasGroup

    [Header("--- 局内聊天系统 (LoL风格) ---")]
    public GameObject ChatPanel;             // 聊天框整体 (用于控制显示/隐藏)
    public TMP_InputField ChatInputField;    // 玩家键入聊天的输入框
    public TextMeshProUGUI ChatHistoryText;  // 历史聊天记录文字
    public TextMeshProUGUI ChannelHintText;  // 当前频道提示

    private float _chatTimer = 0f;
    public bool isTyping = false;            // 是否正在聊天输入状态

    public void AddChatMessage(string formattedMessage)
    {
        if (ChatHistoryText != null)
        {
            // 在原有记录基础上换行追加
            ChatHistoryText.text = ChatHistoryText.text + "\n" + formattedMessage;
            // Every new line restarts the visible period. The first line added to empty text
            // begins with a newline.
            _chatTimer = chatDisplayTime; // 每次有新消息，刷新聊天框显示的倒计时
        }
    }

    public void UpdateChannelHint(bool isTeamChat)
    {
        if (ChannelHintText != null)
        {
            // 富文本提示：TeamChat 频道显示绿色，All 频道显示金色
            ChannelHintText.text = isTeamChat 
                ? "<color=#00FF00>[队伍内]</color>" 
                : "<color=#FFD700>[所有人]</color>";
        }
    }

    private void HandleChatVisibility()
    {
        // Without a CanvasGroup the Enter toggle below is skipped too, so isTyping stays
        // unchanged.
        if (chatCanvasGroup == null) return;

        // 按下回车唤醒/发送（跟随 PlayerChat.cs 的按键轮询逻辑）
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            // Enter flips isTyping on its own. It matches PlayerChat's open input field only
            // because both react to the same presses.
            isTyping = !isTyping;
            
            if (isTyping)
            {
                // 唤醒输入框：允许光标和键盘输入
                ChatInputField.ActivateInputField();
                _chatTimer = chatDisplayTime; // 回车唤醒时保持显示
            }
            else
            {
                // 发送消息的实际逻辑已在 PlayerChat.Update() 轮询中处理。
                // 这里收起输入框焦点，并维持聊天框显示一段倒计时后自动淡出
                ChatInputField.DeactivateInputField();
                _chatTimer = chatDisplayTime; 
            }
        }

        // 控制 LoL 风格聊天框自动淡出/常驻
        if (isTyping || _chatTimer > 0f)
        {
            // 在打字状态或者有新消息未过 5 秒，聊天框保持完全不透明 (Alpha = 1)
            chatCanvasGroup.alpha = 1f;
            
            // 如果在输入状态，不倒计时，停留不消失；否则计时倒数
            if (!isTyping)
            {
                // The countdown pauses while typing. Once it passes zero, the else branch fades
                // alpha at chatFadeSpeed per second, so with 2 a full box clears in 0.5 s.
                _chatTimer -= Time.deltaTime;
            }
        }
        else
        {
            // 计时结束，平滑降低透明度，直到完全透明 (Alpha = 0)，附带淡出特效
            chatCanvasGroup.alpha = Mathf.MoveTowards(chatCanvasGroup.alpha, 0f, Time.deltaTime * chatFadeSpeed);
        }

        // 仅在输入状态下聊天框可交互并接收射线
        chatCanvasGroup.interactable = isTyping;
        // Outside typing, the box ignores clicks even while it is still visible.
        chatCanvasGroup.blocksRaycasts = isTyping;
    }

    // 销毁时解绑武器弹药事件
    private void OnDestroy()
    {
        if (_boundWeapon != null)
        {
            // Removing the handler keeps the weapon's synced ammo from calling into a destroyed
            // HUD.
            _boundWeapon.currentAmmo.OnChange -= OnAmmoChanged;
        }
    }
}
