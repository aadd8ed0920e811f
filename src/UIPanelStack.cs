/*
 * Keeps a stack of panel objects with only the top one active: pushing hides the current top and
 * shows the new one, and popping reverses that. Awake sets the shared Instance.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIPanelStack : MonoBehaviour
{
    public static UIPanelStack Instance;
    private Stack<GameObject> _stack = new Stack<GameObject>();

    void Awake()
    {
        Instance = this;
    }

    public void PushPanel(GameObject newPanel)
    {
        if (newPanel == null) return;

        // Avoid same panel duplicate
        if (_stack.Count > 0 && _stack.Peek() == newPanel)
            return;

        if (_stack.Count > 0)
        {
            var topPanel = _stack.Peek();
            topPanel.SetActive(false);
        }

        newPanel.SetActive(true);
        _stack.Push(newPanel);
    }
    public void PopPanel()
{
    if (_stack.Count == 0) return;

    var panelToClose = _stack.Pop();
    panelToClose.SetActive(false);

    // Popping the last panel leaves no panel shown, and popping an empty stack does nothing.
    if (_stack.Count > 0)
    {
        var previousPanel = _stack.Peek();
        previousPanel.SetActive(true);
    }
}


    public int GetStackCount()
    {
        return _stack.Count;
    }

    public void ClearStack()
    {
        // Hides every stacked panel, not just the active top.
        while (_stack.Count > 0)
        {
            var panel = _stack.Pop();
            panel.SetActive(false);
        }
    }
}
