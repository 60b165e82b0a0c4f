/*
 * Coroutine yield that waits a number of frames counted from its creation.
 */
using UnityEngine;

//等待数帧
public class WaitForFrame : CustomYieldInstruction {
    readonly int _count;

    readonly int frame;

    public WaitForFrame() : this(2) {
    }

    public WaitForFrame(int count) {
        frame = Time.frameCount;
        // Counts below 2 become 2; created on frame 100 with count 3, waiting ends on frame 103.
        _count = Mathf.Clamp(count, 2, int.MaxValue);
    }

    public override bool keepWaiting {
        get { return Time.frameCount < frame + _count; }
    }
}
