namespace TheGreatestMap
{
    // The messages that carry markers, crossings, erasures and suppressions between a client and
    // the server, always as MapStore's network form (WriteFor, or parcels of at most the records
    // and bytes MapStore sets, both read back by ReadFrom), and the handshake by which a client
    // learns that the server runs this plug-in. The server's side is answered here; what a client
    // does with an answer is SyncEngine's.
    internal static class PinNetwork
    {
        private const string RpcHello = "TGM_Hello";          // client to server: this plug-in, its version
        private const string RpcHelloBack = "TGM_HelloBack";  // server to client: the server's version
        private const string RpcPush = "TGM_PinsPush";        // client to server: a store to merge
        private const string RpcPull = "TGM_PinsPull";        // client to server: what it holds as of (session, seq)
        private const string RpcParcel = "TGM_PinsParcel";    // server to client: one parcel of the answer
        private const string RpcDone = "TGM_PinsDone";        // server to client: the answer is whole
        private const string RpcNews = "TGM_PinsNews";        // server to everybody: the world's map changed
        private const string RpcExplored = "TGM_Explored";    // player to player: explored ground

        internal static void Register()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null) return;
            Rpc.Register<ZPackage>(r, RpcHello, RPC_Hello);
            Rpc.Register<ZPackage>(r, RpcHelloBack, (long sender, ZPackage pkg) => SyncEngine.ServerAnswered(pkg.ReadString()));
            Rpc.Register<ZPackage>(r, RpcPush, RPC_Push);
            Rpc.Register<ZPackage>(r, RpcPull, RPC_Pull);
            Rpc.Register<ZPackage>(r, RpcParcel, (long sender, ZPackage pkg) => SyncEngine.TakeParcel(MapStore.ReadFrom(pkg)));
            Rpc.Register<ZPackage>(r, RpcDone, (long sender, ZPackage pkg) =>
                SyncEngine.PullDone(pkg.ReadLong(), pkg.ReadLong(), pkg.ReadInt(), pkg.ReadBool()));
            Rpc.Register<ZPackage>(r, RpcNews, (long sender, ZPackage pkg) => SyncEngine.News());
            Rpc.Register<ZPackage>(r, RpcExplored, (long sender, ZPackage pkg) =>
                SyncEngine.Explored(sender, pkg.ReadString(), pkg.ReadBool(), pkg.ReadByteArray()));
        }

        // --- a client's side ------------------------------------------------------------

        internal static void Hello()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(TheGreatestMapMod.Version);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcHello, pkg);
        }

        // A few changes go in one message; a whole map in parcels.
        internal static void Push(MapStore changes, bool whole)
        {
            if (!whole)
            {
                ZPackage pkg = new ZPackage();
                changes.WriteFor(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcPush, pkg);
                return;
            }
            foreach (byte[] parcel in changes.Parcels())
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcPush, Parcel(parcel));
        }

        internal static void Pull(long session, long seq)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(session);
            pkg.Write(seq);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcPull, pkg);
        }

        internal static void Explored(long target, string name, bool wantsYours, byte[] data)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(name ?? "");
            pkg.Write(wantsYours);
            pkg.Write(data);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcExplored, pkg);
        }

        private static ZPackage Parcel(byte[] parcel)
        {
            ZPackage pkg = new ZPackage();
            MapStore.WriteParcel(pkg, parcel);
            return pkg;
        }

        // --- the server's side ----------------------------------------------------------

        private static void RPC_Hello(long sender, ZPackage pkg)
        {
            if (!PinStore.IsServer) return;
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Player " + sender + " runs this plug-in (" + pkg.ReadString() + ").");
            ZPackage back = new ZPackage();
            back.Write(TheGreatestMapMod.Version);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcHelloBack, back);
        }

        // Merged into the world's map; when it changed, every player is told to come for it.
        private static void RPC_Push(long sender, ZPackage pkg)
        {
            if (!PinStore.IsServer || !PinStore.Loaded) return;
            MergeResult result = PinStore.Take(MapStore.ReadFrom(pkg));
            if (!result.Any) return;
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] From player " + sender + ": " + result.Added + " new, "
                + result.Updated + " changed, " + result.Deleted + " erased, " + result.Suppressed + " erased spot(s).");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcNews, new ZPackage());
        }

        // What the client lacks since the point it remembers, or everything when the watermark
        // doesn't know that point; then where it stands now.
        private static void RPC_Pull(long sender, ZPackage pkg)
        {
            if (!PinStore.IsServer || !PinStore.Loaded) return;
            long session = pkg.ReadLong(), seq = pkg.ReadLong();
            bool known = PinStore.Mark.Knows(session, seq);
            MapStore answer = known ? PinStore.Mark.Since(seq, PinStore.Store) : PinStore.Store;
            foreach (byte[] parcel in answer.Parcels())
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcParcel, Parcel(parcel));

            ZPackage done = new ZPackage();
            done.Write(PinStore.Mark.Session);
            done.Write(PinStore.Mark.Seq);
            done.Write(PinStore.Store.ReadVersion);
            done.Write(!known);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDone, done);
        }
    }
}
