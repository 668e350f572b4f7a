// Stand-in for the host game's mod loader (namespace Railroader.Modding): the interfaces a mod implements
// and the context the host hands it, whose logger writes each line out. Not the real loader.
using System;

namespace Railroader.Modding
{
    public interface IModLogger
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    public interface IModContext
    {
        IModLogger Log { get; }
    }

    public interface IModEntryPoint
    {
        void OnModLoad(IModContext context);
        void OnModUnload();
    }

    public interface IWorldLifecycle
    {
        void OnWorldLoad();
        void OnWorldUnload();
    }

    public class ModContext : IModContext, IModLogger
    {
        public Action<string> Write = Console.WriteLine;
        public IModLogger Log => this;
        public void Info(string message) => Write("info: " + message);
        public void Warning(string message) => Write("warning: " + message);
        public void Error(string message) => Write("error: " + message);
    }
}
