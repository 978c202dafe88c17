/*
 * Approves GoldGat idle states through the gesture roll. A server decides locally with
 * GestureFeature.Gold. A client sends the server a snapshot of its equipment and returns false
 * until a reply arrives. Tick registers the server request handler and the reply handler on every
 * client, and unregisters clients that have left. Requests are correlated by token: Pending
 * entries hang weakly off the idle state and are reached by token through weak references. The
 * server rechecks ownership and every field before asking a per-actor ApprovalDecision. Dispose
 * removes only the handlers this instance registered.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace ZalsaTro {

  /// <summary>Required native approval protocol for owned remote GoldGat idle states</summary>
  /// <remarks>
  /// Messages carry transient request correlation only.
  /// - the server accepts a request only from the actor's NetworkIdentity.clientAuthorityOwner
  /// - absence of a connected client denies locally
  /// - the client's idle-time copy of the native entry observations is sent unchanged
  /// - the server rechecks every native entry observation and retains its decision per actor
  /// - a stale remote occurrence is removed and requested again
  /// </remarks>
  internal sealed class GoldGatApproval : IDisposable
  {
    /// <summary>
    /// Message IDs for this protocol. Tick fails if another handler already holds either one.
    /// </summary>
    const short RequestType = 26027, ReplyType = 26028;
    readonly GestureFeature gesture;
    readonly Func<bool> enabled;
    readonly Action<Exception> failure;
    readonly NetworkMessageDelegate requestHandler, replyHandler;
    /// <summary>
    /// Source of request tokens. It wraps to 0 after uint.MaxValue in C#'s default unchecked
    /// arithmetic.
    /// </summary>
    uint serial;
    readonly FieldInfo bodySlot = typeof(EntityStates.GoldGat.BaseGoldGatState).GetField("bodyEquipmentSlot", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    readonly HashSet<NetworkClient> clients = [];
    /// <summary>
    /// Keyed weakly by idle state, so an entry lives only as long as its state object.
    /// </summary>
    readonly ConditionalWeakTable<EntityStates.GoldGat.GoldGatIdle, Pending> pending = new();
    /// <summary>
    /// One decision record per actor GameObject, also weakly keyed.
    /// </summary>
    readonly ConditionalWeakTable<GameObject, ApprovalDecision> decisions = new();
    /// <summary>
    /// Token lookup for replies. Weak values let collected Pending entries drop out.
    /// </summary>
    readonly Dictionary<uint, WeakReference<Pending>> replies = [];

    /// <summary>Binds the message handlers and the owner equipment slot field</summary>
    internal GoldGatApproval(GestureFeature gesture, Func<bool> enabled, Action<Exception> failure)
    {
      this.gesture = gesture;
      this.enabled = enabled;
      this.failure = failure;
      requestHandler = Request;
      replyHandler = Reply;
      // The reflected owner field must exist and be an EquipmentSlot.
      if (bodySlot == null || bodySlot.FieldType != typeof(EquipmentSlot))
        throw new MissingFieldException("Crowdfunder owner binding changed");
    }

    internal void Tick()
    {
      if (!enabled())
        return;
      try
      {
        if (NetworkServer.active)
        {
          // Fails, rather than replacing, when the request ID belongs to someone else's handler.
          if (NetworkServer.handlers.TryGetValue(RequestType, out NetworkMessageDelegate old) && old != requestHandler)
            throw new InvalidOperationException("Crowdfunder approval message ID is already registered");
          NetworkServer.RegisterHandler(RequestType, requestHandler);
        }
        foreach (NetworkClient client in NetworkClient.allClients)
        {
          if (client.handlers.TryGetValue(ReplyType, out NetworkMessageDelegate old) && old != replyHandler)
            throw new InvalidOperationException("Crowdfunder reply message ID is already registered");
          client.RegisterHandler(ReplyType, replyHandler);
          clients.Add(client);
        }
        // Clients no longer listed are forgotten, and their reply handler is removed only if it is
        // still this one.
        foreach (NetworkClient client in clients.Where(c => !NetworkClient.allClients.Contains(c)).ToArray())
        {
          if (client.handlers.TryGetValue(ReplyType, out NetworkMessageDelegate old) && old == replyHandler)
            client.UnregisterHandler(ReplyType);
          clients.Remove(client);
        }
      }
      catch (Exception ex)
      {
        // Errors are handed to the callback instead of propagating into the caller.
        failure(ex);
      }
    }

    /// <summary>The predicate for GoldGatIdle: the server decides directly, a client asks the server</summary>
    internal bool Allow(EntityStates.GoldGat.GoldGatIdle idle)
    {
      EquipmentSlot slot = (EquipmentSlot)bodySlot.GetValue(idle);
      // No autocast item, or no usable slot, means no gate: the idle state is allowed.
      if (!enabled() || !slot || !EquipmentNative.Inventory(slot) || EquipmentNative.Inventory(slot).GetItemCountEffective(RoR2Content.Items.AutoCastEquipment) <= 0)
        return true;
      // A dead body, or equipment other than GoldGat, is always refused.
      if (!slot.characterBody || !slot.characterBody.healthComponent.alive || slot.equipmentIndex != RoR2Content.Equipment.GoldGat.equipmentIndex)
        return false;
      if (NetworkServer.active)
        return gesture.Gold(slot);
      // Ensures the reply handler is registered before a request is sent. enabled is then read
      // again.
      Tick();
      if (!enabled())
        return true;
      if (pending.TryGetValue(idle, out Pending existing))
      {
        EquipmentState now = EquipmentNative.Inventory(slot).GetEquipment(ref existing.location);
        // The cached answer is dropped if inventory, active location, state or disabled flag
        // changed since the request.
        if (existing.inventory != EquipmentNative.Inventory(slot) || !slot.activeEquipmentLocation.Equals(ref existing.location) || !now.Equals(existing.equipment) || now.isDisabled != existing.equipment.isDisabled)
        {
          pending.Remove(idle);
          replies.Remove(existing.token);
        }
        else if (existing.result != 3)
        {
          // Result 1 allows. Result 0, and 2 while still waiting, refuse and keep the cached
          // entry.
          return existing.result == 1;
        }
        else
        {
          // Result 3 means the server could not verify, so the request is repeated.
          pending.Remove(idle);
          replies.Remove(existing.token);
        }
      }
      NetworkClient client = NetworkClient.allClients.FirstOrDefault(c => c.isConnected);
      var body = idle.outer.GetComponent<NetworkIdentity>();
      // Without a connected client or a networked body, the state is refused without asking.
      if (client == null || !body)
        return false;
      EquipmentLocation location = slot.activeEquipmentLocation;
      EquipmentState equipment = EquipmentNative.Inventory(slot).GetEquipment(ref location);
      // No entry remains for this idle state at this point, so the table's Add cannot meet a
      // duplicate key.
      pending.Add(idle, existing = new Pending { token = ++serial, inventory = EquipmentNative.Inventory(slot), location = location, equipment = equipment });
      replies[existing.token] = new WeakReference<Pending>(existing);
      // Prunes tokens whose Pending has been collected.
      foreach (uint old in replies.Where(x => !x.Value.TryGetTarget(out _)).Select(x => x.Key).ToArray())
        replies.Remove(old);
      client.Send(RequestType, new Query { token = existing.token, actor = body.netId, slot = location.slot, set = location.set, index = (int)equipment.equipmentIndex, charges = equipment.charges, time = equipment.chargeFinishTime.t, disabled = equipment.isDisabled });
      // The state stays refused until a reply sets the result.
      return false;
    }

    void Request(NetworkMessage message)
    {
      if (!NetworkServer.active)
        return;
      Query query = message.ReadMessage<Query>();
      // Stays 3 unless every check below passes.
      byte result = 3;
      var actor = NetworkServer.FindLocalObject(query.actor);
      if (enabled() && actor)
      {
        var identity = actor.GetComponent<NetworkIdentity>();
        var machine = actor.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.state is EntityStates.GoldGat.GoldGatIdle);
        // Only the connection with client authority over the actor may ask, and only while a
        // machine is in GoldGatIdle.
        if (identity && identity.clientAuthorityOwner == message.conn && machine && machine.state is EntityStates.GoldGat.GoldGatIdle idle)
        {
          EquipmentSlot slot = (EquipmentSlot)bodySlot.GetValue(idle);
          // The server checks money, stock and the disabled flag itself, not from the request.
          if (slot && EquipmentNative.Inventory(slot) && slot.characterBody && slot.characterBody.healthComponent.alive && slot.characterBody.master && slot.characterBody.master.money > 0 && slot.stock > 0 && !EquipmentNative.Disabled(slot))
          {
            EquipmentLocation location = slot.activeEquipmentLocation;
            EquipmentState equipment = EquipmentNative.Inventory(slot).GetEquipment(ref location);
            // Every field must match the server's view exactly, the float timer included, and the
            // equipment must be an enabled GoldGat.
            if (location.slot == query.slot && location.set == query.set && (int)equipment.equipmentIndex == query.index && equipment.equipmentIndex == RoR2Content.Equipment.GoldGat.equipmentIndex && equipment.charges == query.charges && equipment.chargeFinishTime.t.Equals(query.time) && equipment.isDisabled == query.disabled && !equipment.isDisabled)
            {
              // Retains the native predicate result for this server-observed entry occurrence until its consequence runs
              ApprovalDecision entry = decisions.GetValue(actor, _ => new ApprovalDecision());
              result = (byte)(entry.Decide(idle, () => gesture.Gold(slot)) ? 1 : 0);
            }
          }
        }
      }
      // A reply is sent for every request handled on the server, with 3 when verification fails.
      message.conn.Send(ReplyType, new Answer { token = query.token, result = result });
    }

    void Reply(NetworkMessage message)
    {
      if (NetworkServer.active)
        return;
      Answer answer = message.ReadMessage<Answer>();
      // Replies with unknown or collected tokens are ignored.
      if (replies.TryGetValue(answer.token, out WeakReference<Pending> entry) && entry.TryGetTarget(out Pending pending))
        pending.result = answer.result;
    }

    public void Dispose()
    {
      if (NetworkServer.handlers.TryGetValue(RequestType, out NetworkMessageDelegate old) && old == requestHandler)
        NetworkServer.UnregisterHandler(RequestType);
      foreach (NetworkClient client in clients)
        if (client.handlers.TryGetValue(ReplyType, out NetworkMessageDelegate current) && current == replyHandler)
          client.UnregisterHandler(ReplyType);
      clients.Clear();
      // Pending entries are not cleared here. Replies arriving after this find no token.
      replies.Clear();
    }

    /// <summary>
    /// Client-side record of one request. result is 2 while awaiting, then set from the server's
    /// answer.
    /// </summary>
    sealed class Pending
    {
      internal uint token;
      internal Inventory inventory;
      internal EquipmentLocation location;
      internal EquipmentState equipment;
      internal byte result = 2;
    }
    sealed class Query : MessageBase
    {
      internal uint token, slot, set;
      internal NetworkInstanceId actor;
      internal int index;
      internal byte charges;
      internal float time;
      internal bool disabled;
      /// <summary>
      /// Field order must match Deserialize exactly.
      /// </summary>
      public override void Serialize(NetworkWriter w) { w.Write(token); w.Write(actor); w.Write(slot); w.Write(set); w.Write(index); w.Write(charges); w.Write(time); w.Write(disabled); }
      public override void Deserialize(NetworkReader r) { token = r.ReadUInt32(); actor = r.ReadNetworkId(); slot = r.ReadUInt32(); set = r.ReadUInt32(); index = r.ReadInt32(); charges = r.ReadByte(); time = r.ReadSingle(); disabled = r.ReadBoolean(); }
    }

    sealed class Answer : MessageBase
    {
      internal uint token;
      internal byte result;
      public override void Serialize(NetworkWriter w) { w.Write(token); w.Write(result); }
      public override void Deserialize(NetworkReader r) { token = r.ReadUInt32(); result = r.ReadByte(); }
    }

  }
}
