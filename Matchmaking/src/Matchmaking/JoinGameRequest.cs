/*
 * Models one player's request to join a game, which can also lead a group through a tree of child
 * requests. The tree decides the player count, the order in which members are listed, and how
 * status changes spread: acceptance, accept timeout and cancellation go down to all descendants,
 * and a canceled child also detaches itself from its parent. Joining and join failure change only
 * the request they are called on. Age checks compare the Unity time at which the request was
 * received with a given number of seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace Matchmaking
{
    public class JoinGameRequest
    {
        
        public readonly int Id;
        public readonly int ClientRequestId;
        public readonly Player Player;
        public readonly float TimeReceived;
        public readonly string Data;

        public float TimeAccepted { get; private set; }

        
        /// <summary>
        /// Created only when the first child is added, and set back to null when the request is
        /// canceled.
        /// </summary>
        private List<JoinGameRequest> Children;


        public enum RequestStatus
        {
            Pending,
            Canceled,
            Accepted,
            AcceptTimeouted,
            Connecting,
            Done,
            Failed
        }


        public RequestStatus Status { get; private set; }


        public JoinGameRequest Parent { get; private set; }


        public JoinGameRequest(int id, int clientRequestId, Player player, string data)
        {
            Id = id;
            ClientRequestId = clientRequestId;
            Player = player;
            Data = data;
            TimeReceived = Time.time;

            Status = RequestStatus.Pending;
            Parent = null;
        }


        public int PlayerCount
        {
            get
            {
                // Counts the request itself and then every descendant recursively; a group leader
                // with two children, one of which has its own child, gives 4.
                int result = 1;

                if (Children != null)
                {
                    foreach (JoinGameRequest r in Children)
                    {
                        result += r.PlayerCount;
                    }
                }

                return result;
            }
        }


        public void AddChild(JoinGameRequest request)
        {
            // A request can belong to only one parent, so adding one that is already attached
            // throws.
            if (request.Parent != null)
                throw new InvalidOperationException();

            if (Children == null)
                Children = new List<JoinGameRequest>();

            request.Parent = this;

            Children.Add(request);
        }


        public void RemoveChild(JoinGameRequest request)
        {
            // Throws unless this request is the child's current parent.
            if (request.Parent != this)
                throw new InvalidOperationException();

            Children.Remove(request);

            request.Parent = null;
        }


        public void CallOnChildren(Action<JoinGameRequest> action)
        {
            if (Children != null)
                Children.ForEach(action);
        }


        /// <summary>
        /// Yields in post-order: each child's descendants come before that child, and the request
        /// itself is never included.
        /// </summary>
        public IEnumerable<JoinGameRequest> AllChildRequests()
        {
            if (Children != null)
            {
                foreach (JoinGameRequest req in Children)
                {
                    foreach (JoinGameRequest childReq in req.AllChildRequests())
                    {
                        yield return childReq;
                    }

                    yield return req;
                }
            }
        }


        public void Accepted()
        {
            // Stamps the lobby's time, not Time.time, and passes the acceptance on to every
            // descendant.
            TimeAccepted = LobbyLobby.TimeNow;

            Status = RequestStatus.Accepted;
            CallOnChildren(obj => obj.Accepted());
        }


        public void AcceptTimeouted()
        {
            Status = RequestStatus.AcceptTimeouted;
            CallOnChildren(obj => obj.AcceptTimeouted());
        }


        /// <summary>
        /// Affects only this request; children keep their own status.
        /// </summary>
        public void JoinedToGame()
        {
            Status = RequestStatus.Done;
        }


        public void JoinToGameTimeouted()
        {
            Status = RequestStatus.Failed;
        }


        public void Canceled()
        {
            // The request's own status changes first, then the descendants are canceled and
            // detached, and last the request removes itself from its parent's list.
            CanceledInternal();
            CallOnChildren(obj => obj.ParentCanceled());


            Children = null;
            if (Parent != null)
            {
                Parent.ChildCanceled(this);
                Parent = null;
            }
        }

        protected void CanceledInternal()
        {
            // Canceling from any state other than Pending is logged but still applied.
            if (Status != RequestStatus.Pending)
            {
                LobbyLobby.LogWarning("The JoinRequest has been canceled but it is not in the pending state. Original state=" + Status);
            }
            Status = RequestStatus.Canceled;
        }

        protected void ParentCanceled()
        {
            CanceledInternal();
            CallOnChildren(obj => obj.ParentCanceled());

            Parent = null;
        }

        protected void ChildCanceled(JoinGameRequest childRequest)
        {
            Children.Remove(childRequest);
        }


        public bool IsYoungerThan(float seconds)
        {
            float timeNow = Time.time;

            // Both comparisons are strict, so with TimeReceived 10, 5 seconds and a current time
            // of 15 the request is neither younger nor older.
            return (TimeReceived + seconds) > timeNow;
        }


        public bool IsYoungerThan(float seconds, float timeNow)
        {
            return (TimeReceived + seconds) > timeNow;
        }


        public bool IsOlderThan(float seconds)
        {
            float timeNow = Time.time;

            return (TimeReceived + seconds) < timeNow;
        }


        public bool IsOlderThan(float seconds, float timeNow)
        {
            return (TimeReceived + seconds) < timeNow;
        }
    }
}
