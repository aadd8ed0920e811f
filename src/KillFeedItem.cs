/*
 * Displays one kill-feed entry from an ObjectPool. Setup fills it in and starts a timer that waits
 * 3 s, fades it out, and returns it to the pool it was given.
 */
using UnityEngine;
using UnityEngine.Pool;
using TMPro;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

public class KillFeedItem : MonoBehaviour
{
    [Header("UI 组件引用")]
    public TextMeshProUGUI killerText;
    public TextMeshProUGUI victimText;
    public Image killIcon;
    public CanvasGroup canvasGroup;

    private ObjectPool<KillFeedItem> _myPool;

    public void Setup(string killer, string victim, ObjectPool<KillFeedItem> pool)
    {
        // The pool is stored on every Setup, so the entry is always returned to the pool that most
        // recently issued it.
        _myPool = pool; // 记住自己所属的池子
        
        // Alpha is reset because a reused entry comes back from the pool fully faded.
        canvasGroup.alpha = 1f;
        killerText.text = killer;
        victimText.text = victim;

        // 开启异步回收倒计时，用 UniTask 代替 Task.Delay
        RecycleRoutineAsync().Forget();
    }

    private async UniTaskVoid RecycleRoutineAsync()
    {
        // 💡 回收等待时间：3秒后开启淡出
        await UniTask.Delay(System.TimeSpan.FromSeconds(3), cancellationToken: this.GetCancellationTokenOnDestroy());

        // The fade loses 2 alpha per second, so starting from 1 it takes about 0.5 s. The loop
        // stops once alpha reaches 0 or below.
        float fadeSpeed = 2f;
        while (canvasGroup.alpha > 0f)
        {
            canvasGroup.alpha -= Time.deltaTime * fadeSpeed;
            await UniTask.Yield(cancellationToken: this.GetCancellationTokenOnDestroy());
        }

        // 淡出彻底结束后，归还给对象池进行复用
        if (gameObject.activeSelf)
        {
            _myPool.Release(this);
        }
    }

}
