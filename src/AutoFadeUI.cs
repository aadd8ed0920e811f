/*
 * Keeps a UI element fully opaque for displayDuration seconds, then fades its CanvasGroup alpha to
 * zero over fadeDuration. After the fade it either hands the object back to Addressables or just
 * deactivates it. Every enable restarts this cycle from full opacity.
 */
using UnityEngine;
using UnityEngine.AddressableAssets; // 必须引入
using Cysharp.Threading.Tasks;

[RequireComponent(typeof(CanvasGroup))]
public class AutoFadeUI : MonoBehaviour
{
    [Header("淡出配置")]
    public float displayDuration = 3.5f;
    public float fadeDuration = 1.5f;

    [Header("内存管理")]
    [Tooltip("如果勾选，淡出结束后会自动调用 Addressables.ReleaseInstance 彻底销毁释放内存")]
    public bool releaseAfterFade = true;

    private CanvasGroup canvasGroup;

    private void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
    }

    private void OnEnable()
    {
        canvasGroup.alpha = 1f;
        // The token is tied to this object's destruction, so destroying the object cancels the
        // pending delay or fade loop.
        FadeOutAsync(this.GetCancellationTokenOnDestroy()).Forget();
    }

    private void OnDisable()
    {
        // Hiding the element turns the HUD's shared static flag back on, so the ESC menu can open
        // again.
        CustomNetworkHUD.AllowESCPopup = true;
    }

    private async UniTaskVoid FadeOutAsync(System.Threading.CancellationToken token)
    {
        // 1. 停留阶段
        await UniTask.Delay(System.TimeSpan.FromSeconds(displayDuration), cancellationToken: token);

        // 2. 渐隐阶段
        float elapsedTime = 0f;
        while (elapsedTime < fadeDuration)
        {
            elapsedTime += Time.deltaTime;
            // Mathf.Lerp clamps its factor to 0..1, so alpha never drops below zero. With
            // fadeDuration 1.5, alpha is 0.5 after 0.75 s. A fadeDuration of zero skips the loop
            // entirely.
            canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsedTime / fadeDuration);
            await UniTask.Yield(token);
        }

        // 3. 彻底结束
        canvasGroup.alpha = 0f;

        if (releaseAfterFade)
        {
            // 将自己（实例本身）释放掉
            // Addressables 会检查这个实例是否是通过它管理的
            // 如果是，它会释放对应的 Asset 引用，进而允许内存被卸载
            Addressables.ReleaseInstance(gameObject);
        }
        else
        {
            // 如果不释放引用，只能隐藏
            gameObject.SetActive(false);
        }
    }
}
