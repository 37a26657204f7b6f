// Stand-in for the game's truck screen: scripted pages typed a character a frame, and custom pages shown at once.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;

    public TextMeshProUGUI textMesh;
    public bool isTyping;
    // The scripted pages the host gives the level; a page added later is typed when its turn comes.
    public List<string> pages = new List<string>();
    private int pageIndex;
    private int typed;

    private void Awake()
    {
        instance = this;
        textMesh = gameObject.AddComponent<TextMeshProUGUI>();
    }

    private void Update()
    {
        if (!isTyping && pageIndex < pages.Count)
        {
            InitializeTextTyping();
        }
        TypingUpdate();
    }

    // Starts the next page on a clean screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeTextTyping()
    {
        InitializeTextTypingLogic();
        textMesh.text = string.Empty;
    }

    public void InitializeTextTypingLogic()
    {
        typed = 0;
        isTyping = pageIndex < pages.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TypingUpdate()
    {
        if (!isTyping)
        {
            return;
        }
        textMesh.text += pages[pageIndex][typed];
        typed++;
        if (typed >= pages[pageIndex].Length)
        {
            // The next page follows the last character at once.
            isTyping = false;
            pageIndex++;
            if (pageIndex < pages.Count)
            {
                InitializeTextTyping();
            }
        }
    }

    public void MessageSendCustom(string playerName, string message, int emoji)
    {
        textMesh.text = message;
    }
}
