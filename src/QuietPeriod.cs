/*
 * Any drop in a written value starts a pause, and Delta clips away time that falls before the
 * pause ends.
 */
namespace ZalsaTro;
public sealed class QuietPeriod { public float Until{get;private set;}=float.NegativeInfinity; public void ResourceWrite(float previous,float next,float now,float quiet){if(next<previous)Until=now+quiet;} public float Delta(float delta,float now)=>DefenseRules.PausedDelta(delta,now,Until); }
