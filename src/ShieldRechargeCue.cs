/*
 * Start returns true once until Reset, only while alive with a rising value, and only for a holder
 * or a request left pending by SuppressEarly.
 */
namespace ZalsaTro;
public sealed class ShieldRechargeCue { public bool Pending{get;private set;} public bool Played{get;private set;} public void SuppressEarly(){if(!Played)Pending=true;} public void Reset(){Pending=false;Played=false;} public bool Start(bool alive,bool holder,float before,float after){if(!alive||(!holder&&!Pending)||Played||after<=before)return false;Played=true;Pending=false;return true;}}
