// Stand-in for Valheim's own classes (assembly_valheim.dll, global namespace) that TalentTree Tweaks
// and TalentTree's stand-in use: the local player, the chat, the console, the text input dialog and
// status effects. Each window counts as shown while its object is active.
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
}

public class Player : Character
{
    public static Player m_localPlayer;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public InputField m_input;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    /// <summary>Whether the player is typing in the chat.</summary>
    public bool HasFocus() => gameObject.activeSelf && m_input != null && m_input.isFocused;
}

public class Console : MonoBehaviour
{
    private static Console m_instance;

    private void Awake() => m_instance = this;
    private void OnDestroy() => m_instance = null;

    public static bool IsVisible() => m_instance != null && m_instance.gameObject.activeSelf;
}

public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;

    private void Awake() => m_instance = this;
    private void OnDestroy() => m_instance = null;

    public static bool IsVisible() => m_instance != null && m_instance.gameObject.activeSelf;
}

public class StatusEffect
{
    public Sprite m_icon;

    /// <summary>
    /// Setup does nothing in this stub, while Valheim's own keeps the character it is given.
    /// </summary>
    public virtual void Setup(Character character)
    {
    }
}
