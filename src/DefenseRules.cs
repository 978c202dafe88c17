/*
 * Pure formulas for defense timing, scaling and protection checks, with no shared state.
 */
using System; namespace ZalsaTro;
public static class DefenseRules { public static float ExtraShieldDelay(int stacks,float first,float additional)=>stacks<=0?0:first+additional*(stacks-1);
 /// <summary>
 /// Example: native delay 7, first 2, additional 1 and three stacks give readiness at a stopwatch
 /// of 7+2+2=11.
 /// </summary>
 public static bool ShieldReady(bool native,int stacks,float stopwatch,float nativeDelay,float first,float additional)=>stacks>0?native&&stopwatch>=nativeDelay+ExtraShieldDelay(stacks,first,additional):native;
 public static float RaincoatBonus(int stacks,bool buff,float bonus)=>stacks>0&buff?bonus:0;
 /// <summary>
 /// Barrier 50, capacity 200 and threshold 0.5 give 0.5, clamped to [minimum, 1]. With no items, or
 /// a non-positive or non-finite capacity, the result is 1.
 /// </summary>
 public static float BarrierMultiplier(float barrier,float capacity,float threshold,float minimum,int items)=>items>0&&capacity>0&&!float.IsNaN(capacity)&&!float.IsInfinity(capacity)?Math.Min(1,Math.Max(minimum,barrier/capacity/threshold)):1;
 public static bool WakeProtected(int items,bool matchingSource,bool stolenActive,bool activeSlotAspect,bool aspectBuffActive)=>items>0&matchingSource&&(stolenActive||activeSlotAspect&aspectBuffActive);
 /// <summary>
 /// The result never moves earlier: previous 5, now 3, granted 10 and remaining 4 give 7.
 /// </summary>
 public static float LeaseUntil(float previous,float now,float granted,float nativeRemaining)=>Math.Max(previous,now+Math.Min(granted,nativeRemaining));
 public static float PausedDelta(float delta,float now,float pauseUntil)=>Math.Max(0,Math.Min(delta,now-pauseUntil));
}
