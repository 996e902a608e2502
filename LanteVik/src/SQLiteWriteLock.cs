/*
 * Serialises writes per exact connection string within one process: the constructor blocks on a
 * one-slot semaphore shared through a static map, and Dispose releases it for the next writer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LanteVik
{
    /// <summary>
    /// 同一数据库(相同连接字符串)的写操作在本进程内依次执行，Dispose 后放行下一个
    /// </summary>
    public class SQLiteWriteLock : IDisposable
    {
        private static Dictionary<string, SemaphoreSlim> locks = new Dictionary<string, SemaphoreSlim>();
        private SemaphoreSlim gate;

        public SQLiteWriteLock(string connectionString)
        {
            lock (locks)
            {
                if (!locks.TryGetValue(connectionString, out gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    locks.Add(connectionString, gate);
                }
            }
            // Waits outside lock(locks), so a blocked writer does not hold up writers to other
            // databases.
            gate.Wait();
        }

        public void Dispose()
        {
            if (gate != null)
            {
                gate.Release();
                // Clearing gate makes a second Dispose do nothing instead of over-releasing the
                // semaphore, which would throw.
                gate = null;
            }
        }
    }
}
