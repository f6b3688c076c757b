/*
 * Defines the control messages that one process sends another through a named service, the service
 * name used for this, and interfaces for the receiving service, its factory and the sending
 * client. A message consists only of its type, which is all the receiver acts on.
 */
using System;

namespace Velretra.Messaging
{
    public enum ControlMessageType
    {
        RestartWaitFinishRecording,
        ReloadSettings,
        MakeTopMost
    }

    public class ControlMessage
    {
        public ControlMessageType MessageType { get; private set; }

        public ControlMessage(ControlMessageType messageType)
        {
            MessageType = messageType;
        }
    }

    public static class MessagingConstants
    {
        /// <summary>
        /// Used as the pipe name that the service and the client must share.
        /// </summary>
        public const string ServiceNameForVelretraGif = "Velretra.VelretraGIF";
    }

    public interface IWindowMessageService : IDisposable
    {
        event EventHandler<ControlMessage> ControlMessageReceived;
    }

    public interface IWindowMessageServiceFactory
    {
        IWindowMessageService Create(string serviceName);
    }

    public interface IWindowMessageClient
    {
        bool DoesWindowMessageServiceExist();
        void SendControlMessage(ControlMessage message);
    }
}
