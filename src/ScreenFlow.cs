using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// A screen of the title flow: fades in with the scene's TransitionController, waits for Enter,
/// pad A (Cross), a click or a tap, then fades out and loads NextScene.
/// </summary>
public abstract class ScreenFlow : MonoBehaviour {
    TransitionController transition;
    bool leaving;

    protected abstract string NextScene { get; }

    /// <summary>
    /// True once the fade-in is done, until a press starts the fade-out.
    /// </summary>
    protected bool IsInteractive =>
        !leaving && transition.getState() == TransitionController.State.None;

    protected virtual void Start() {
        transition = FindAnyObjectByType<TransitionController>();
        transition.Fade(TransitionController.State.FadeIn);
    }

    protected virtual void Update() {
        if (leaving) {
            // The next scene loads once the fade-out has played.
            if (transition.getState() == TransitionController.State.None) {
                SceneManager.LoadScene(NextScene);
            }
        } else if (IsInteractive && ConfirmPressed()) {
            leaving = true;
            transition.Fade(TransitionController.State.FadeOut);
        }
    }

    /// <summary>
    /// Nothing of the flow outlives the screen; screens that build separate objects destroy them
    /// here.
    /// </summary>
    protected virtual void OnDestroy() {
    }

    static bool ConfirmPressed() {
        Keyboard keyboard = Keyboard.current;
        Gamepad pad = Gamepad.current;
        Mouse mouse = Mouse.current;
        Touchscreen touch = Touchscreen.current;
        return (keyboard != null && keyboard.enterKey.wasPressedThisFrame) ||
            (pad != null && pad.buttonSouth.wasPressedThisFrame) ||
            (mouse != null && mouse.leftButton.wasPressedThisFrame) ||
            (touch != null && touch.touches[0].press.wasPressedThisFrame);
    }
}
