/*
 * Drives a loading bar. The loading flow sets a clamped target through UpdateProgress, and Update
 * eases the bar's fill toward it each frame and prints the eased value as a rounded percentage.
 * OnEnable resets the target, bar and texts to zero each time the panel shows.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LoadingScreenUI : MonoBehaviour
{
    [Header("UI 引用")]
    public Image progressBarFill;        // 绑定 Filled 类型的 Image
    public TextMeshProUGUI percentageText; // 绑定百分比文字
    public TextMeshProUGUI statusText;     // 绑定 "LOADING WEAPONS..."

    private float targetProgress = 0f;

    void OnEnable()
    {
        // 每次面板被激活时重置表现
        targetProgress = 0f;
        if (progressBarFill != null) progressBarFill.fillAmount = 0f;
        if (percentageText != null) percentageText.text = "0%";
        if (statusText != null) statusText.text = "PREPARING...";
    }

    void Update()
    {
        // 为了让进度条非常顺滑（不会因为加载线程卡顿而跳帧），做一次视觉上的线性插值
        if (progressBarFill != null)
        {
            // 以 deltaTime * 8 的插值系数追赶真实的加载进度（fillAmount 范围是 0~1）
            progressBarFill.fillAmount = Mathf.Lerp(progressBarFill.fillAmount, targetProgress, Time.deltaTime * 8.0f);
            
            // 更新百分比文字 (0% - 100%)
            int displayPercent = Mathf.RoundToInt(progressBarFill.fillAmount * 100f);
            // The text follows the eased fill rather than the target, and it only updates while a
            // bar is assigned.
            if (percentageText != null)
            {
                percentageText.text = $"{displayPercent}%";
            }
        }
    }

    // 供外部加载流程调用的公开方法
    public void UpdateProgress(float progress, string statusStr)
    {
        // Out-of-range input is clamped, so 1.4 becomes 1. At 60 fps the Lerp factor is about
        // 0.13, so the bar closes roughly 13% of the remaining gap per frame.
        targetProgress = Mathf.Clamp01(progress);
        if (statusText != null)
        {
            statusText.text = statusStr;
        }
    }
}
