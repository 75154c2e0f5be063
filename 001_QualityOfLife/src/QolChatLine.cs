/*
 * Per-line component storing chat data, original text and base size.
 */
using TMPro;
using UnityEngine;

namespace QualityOfLife;

public class QolChatLine : MonoBehaviour
{
    public ChatLineData Data;
    public string Original;
    public float BaseSize;
}
