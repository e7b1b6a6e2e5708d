using UnityEngine;

/// <summary>
/// Steps through a sequence of frames at a fixed rate; the caller shows the frame at getIndex.
/// </summary>
public class FrameAnimation {
    int frameCount;
    float fps;
    bool loop;
    float time;
    int index;
    bool finished;

    public void Init(Sprite[] frames, float fps, bool loop) {
        frameCount = frames.Length;
        this.fps = fps;
        this.loop = loop;
        Reset();
    }

    /// <summary>
    /// Advances by this frame's delta time. A looping animation wraps to frame 0; any other one is
    /// finished once it has passed its last frame, and then stays on that frame.
    /// </summary>
    public void UpdateAnimation() {
        if (finished) return;
        time += Time.deltaTime;
        index = Mathf.FloorToInt(time * fps);
        if (index < frameCount) return;
        if (loop) {
            index %= frameCount;
        } else {
            index = frameCount - 1;
            finished = true;
        }
    }

    public bool IsFinished() {
        return finished;
    }

    public int getIndex() {
        return index;
    }

    public void Reset() {
        time = 0f;
        index = 0;
        finished = false;
    }
}
