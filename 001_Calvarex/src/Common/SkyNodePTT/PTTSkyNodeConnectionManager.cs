/*
 * Keeps a push-to-talk SkyNode's state (mode, talk groups, current group, and talking and activity
 * flags) in properties that raise change notifications. Queued operations update that state from
 * their completion callbacks, and device notifications update it directly. SetConnection accepts
 * only a PTTSkyNodeConnection and schedules a repeating mode query. When the reported mode changes
 * to PushToTalk, the manager queues a group status refresh and a switch to group 0 before it
 * records the new mode.
 */
using System;
using System.Collections.Generic;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.NewSkyNode;

namespace Calvarex.Common.SkyNodePTT
{
    public class PTTSkyNodeConnectionManager : NewSkyNodeConnectionManager
    {
        /// <summary>
        /// Indexed by group number; notifications replace entries in place at that index.
        /// </summary>
        private List<PTTGroupInfo> talkGroups = new List<PTTGroupInfo>();
        private PTTDeviceMode mode;
        private bool isScanning;
        private int currentTalkGroup = 0;
        private bool talking = false;
        private bool tgActive = false;

        // Constructor and Conversation handlers
        public PTTSkyNodeConnectionManager(DeviceConnection connection)
            : base(connection)
        {
            phonebook = new NewSkyNodePhonebook();
            // A status change is applied only if its group number is already an index in
            // TalkGroups, so changes that arrive before the list is loaded are dropped. The list
            // is changed in place, so the TalkGroups change is raised by hand.
            RegisterForNotifications(typeof(PTTGroupStatusChangeNotification), n =>
            {
                PTTGroupInfo info = ((PTTGroupStatusChangeNotification)n).GroupInfo;
                if (info.Number < TalkGroups.Count)
                {
                    TalkGroups[info.Number] = info;
                    NotifyPropertyChanged("TalkGroups");
                }
            });
            // Talking becomes true only when the floor status equals Sucess; any other status sets
            // it false.
            RegisterForNotifications(typeof(PTTTalkFloorChangeNotification), n => Talking = ((PTTTalkFloorChangeNotification)n).ResponseStatus == (byte)PTTRequestTalkGroupFloorResult.Sucess);
            // Voice start and stop notifications set TalkGroupActive whichever group they name.
            RegisterForNotifications(typeof(PTTGroupVoiceStartNotification), n => TalkGroupActive = true);
            RegisterForNotifications(typeof(PTTGroupVoiceStopNotification), n => TalkGroupActive = false);
        }

        public override void SetConnection(DeviceConnection connection)
        {
            // Any other connection type is rejected with an ArgumentException before the base
            // accepts it.
            if(!(connection is PTTSkyNodeConnection))
            {
                throw new ArgumentException("DeviceConnection must be of type PTTSkyNodeConnection", "connection");
            }
            base.SetConnection(connection);
            // Mode is then polled by a repeating mode query, passed 2000 as its interval, which
            // reports through RequestModeCallback.
            AddToRepeatedTasks(new RequestPTTDeviceModeGetOperation(RequestModeCallback), 2000);
        }

        public PTTDeviceMode Mode
        {
            get
            {
                return mode;
            }

            set
            {
                mode = value;
                NotifyPropertyChanged("Mode");
            }
        }

        public bool IsScanning
        {
            get
            {
                return isScanning;
            }
            set
            {
                isScanning = value;
                NotifyPropertyChanged("IsScanning");
            }
        }

        public List<PTTGroupInfo> TalkGroups
        {
            get
            {
                return talkGroups;
            }
            private set
            {
                talkGroups = value;
                NotifyPropertyChanged("TalkGroups");
            }
        }

        public int CurrentTalkGroup
        {
            get
            {
                return currentTalkGroup;
            }
            private set
            {
                currentTalkGroup = value;
                NotifyPropertyChanged("CurrentTalkGroup");
            }
        }

        public bool Talking
        {
            get
            {
                return talking;
            }
            private set
            {
                talking = value;
                NotifyPropertyChanged("Talking");
            }
        }

        public bool TalkGroupActive
        {
            get
            {
                return tgActive;
            }
            private set
            {
                tgActive = value;
                NotifyPropertyChanged("TalkGroupActive");
            }
        }

        // SkyNodePTT Specific functions that would be called from UI
        // To call a function that updates Property Data, use format:
        //   OperationName(args, operationCompletedCallback);
        public void RequestMode()
        {
            QueueOperation(new RequestPTTDeviceModeGetOperation(RequestModeCallback));
        }

         /// <summary>
         /// Acts only when the reported mode differs from Mode, so polls that find no change queue
         /// nothing.
         /// </summary>
         public void RequestModeCallback(Operation o)
         {
            if(o is RequestPTTDeviceModeGetOperation)
            {
                PTTDeviceMode mode = (o as RequestPTTDeviceModeGetOperation).Mode;
                if(mode != Mode)
                {
                    // Entering PushToTalk queues a group status refresh and a listen on group 0;
                    // both are queued before Mode is set and its change is raised.
                    if(mode == PTTDeviceMode.PushToTalk)
                    {
                        RequestTalkGroupStatus();
                        ChangeTalkGroup(0);
                    }
                    Mode = (o as RequestPTTDeviceModeGetOperation).Mode;
                }
            }
         }

        public void RequestTalkGroupStatus()
        {
            QueueOperation(new RequestPTTGroupStatusOperation(UpdateTalkGroups));
        }

        /// <summary>
        /// CurrentTalkGroup becomes the last group flagged as listening. TalkGroupActive is set
        /// to whether any group is flagged as active.
        /// </summary>
        public void UpdateTalkGroups(Operation o)
        {
            if(o is RequestPTTGroupStatusOperation)
            {
                TalkGroups = (o as RequestPTTGroupStatusOperation).GroupInfos;
                bool anyActive = false;
                // If no group is flagged as listening, CurrentTalkGroup keeps its previous value.
                for(int i = 0; i < TalkGroups.Count; i++)
                {
                    if(TalkGroups[i].Listening)
                    {
                        CurrentTalkGroup = i;
                    }
                    if(TalkGroups[i].Active)
                    {
                        anyActive = true;
                    }
                }
                TalkGroupActive = anyActive;
            }
        }

        public void ChangeTalkGroup(int talkGroup)
        {
            // CurrentTalkGroup changes only when the listen reply has status 0; otherwise it keeps
            // its old value.
            Operation.OperationCompletedCallback o = (op) =>
            {
                if (op is RequestPTTTalkGroupListenOperation)
                {
                    if ((op as RequestPTTTalkGroupListenOperation).ResponseStatus == 0)
                    {
                        CurrentTalkGroup = talkGroup;

                    }
                }
            };
            // The group number is cast to a byte, so 256 would be sent as 0.
            QueueOperation(new RequestPTTTalkGroupListenOperation((byte)talkGroup, o));
        }

        public void SetMode(PTTDeviceMode mode, Operation.OperationCompletedCallback callback)
        {
            QueueOperation(new RequestPTTDeviceModeSetOperation(mode, ChangeModeCallback));
        }

        public void ChangeModeCallback(Operation o)
        {
            if(o is RequestPTTDeviceModeSetOperation)
            {
                bool result = (o as RequestPTTDeviceModeSetOperation).Result;
            }
        }

        public void RequestTalkGroupFloor(int groupNumber)
        {

            // Talking is set only on a Sucess status; a refused request leaves it unchanged,
            // though a floor change notification may still set it.
            Operation.OperationCompletedCallback o = (op) =>
            {
                if (op is RequestPTTRequestTalkGroupFloorOperation)
                {
                    if ((op as RequestPTTRequestTalkGroupFloorOperation).ResponseStatus == PTTRequestTalkGroupFloorResult.Sucess)
                    {
                        Talking = true;
                    }
                }
            };
            QueueOperation(new RequestPTTRequestTalkGroupFloorOperation((byte)groupNumber, o));
        }

        public void ReleaseTalkGroupFloor(int groupNumber)
        {
            // Talking is cleared once the release completes, whatever the reply.
            Operation.OperationCompletedCallback o = (op) =>
            {
                if(op is RequestPTTReleaseTalkGroupFloorOperation)
                {
                    Talking = false;
                }
            };
            QueueOperation(new RequestPTTReleaseTalkGroupFloorOperation((byte)groupNumber, o));
        }
    }
}
