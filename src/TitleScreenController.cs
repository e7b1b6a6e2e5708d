/*
 * Title screen that adds a backdrop, an animated dove and a text menu on top of the ScreenFlow
 * base, whose next scene is Level. Start builds everything. Update flaps and bobs the dove, shows
 * the menu only while the base reports IsInteractive, and plays the bird call at a random pitch
 * and spacing.
 */
using UnityEngine;

public class TitleScreenController : ScreenFlow {
    AudioSource birdCall;
    GameObject menuOverlay;
    float nextBirdCall;
    SpriteRenderer bird;
    Sprite wingsUp;
    Sprite wingsDown;

    protected override string NextScene => "Level";

    protected override void Start() {
        base.Start();

        ScreenOverlay.AddBackdrop();
        wingsUp = Resources.Load<Sprite>("EndlessArt/BirdUp");
        wingsDown = Resources.Load<Sprite>("EndlessArt/BirdDown");
        bird = new GameObject("Dove").AddComponent<SpriteRenderer>();
        bird.transform.SetParent(transform, false);
        // Scales the dove so the wings-up sprite is 0.76 units wide. For example, a sprite 1.52
        // units wide gets a scale of 0.5.
        bird.transform.localScale = Vector3.one * (0.76f / wingsUp.bounds.size.x);
        bird.sprite = wingsUp;

        var layer = ScreenOverlay.Create("Title UI");
        ScreenOverlay.AddLabel(layer, "Title",
            "DOVES", null, 0.51f, 66, ScreenOverlay.LightInk, true);
        ScreenOverlay.AddLabel(layer, "Objective",
            "STEER THROUGH THE PILLARS", null, 0.37f, 20, ScreenOverlay.GoldInk, true);
        ScreenOverlay.AddLabel(layer, "Start controls",
            "ENTER / A OR CROSS / CLICK OR TAP", null, 0.16f, 17, ScreenOverlay.LightInk, true);

        menuOverlay = layer.gameObject;
        // Hidden at start; Update shows it once IsInteractive is true.
        menuOverlay.SetActive(false);
        birdCall = gameObject.AddComponent<AudioSource>();
        birdCall.clip = Resources.Load<AudioClip>("sfx/bird");
        birdCall.playOnAwake = false;
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        // The null check covers the case where Start never ran and the overlay was never made.
        if (menuOverlay != null) {
            Destroy(menuOverlay);
        }
    }

    protected override void Update() {
        base.Update();
        menuOverlay.SetActive(IsInteractive);

        float t = Time.timeSinceLevelLoad;
        // The frame switches every tenth of a second. At t 0.25 the floor is 2, so the wings are
        // up; at t 0.35 it is 3, so the wings are down.
        bool up = Mathf.FloorToInt(t * 10f) % 2 == 0;
        bird.sprite = up ? wingsUp : wingsDown;
        bird.transform.localPosition =
            new Vector3(0f, 0.73f + (Mathf.Sin(t * 4f) * 0.035f), 0f);

        // nextBirdCall starts at 0, so the first call plays on the first frame that has a loaded
        // clip. Later calls wait until the previous one has stopped and 0.75 to 2 seconds have
        // passed since it started.
        if (birdCall.clip != null && !birdCall.isPlaying && Time.time >= nextBirdCall) {
            birdCall.pitch = Random.Range(0.75f, 1.25f);
            birdCall.Play();
            nextBirdCall = Time.time + Random.Range(0.75f, 2f);
        }
    }
}
