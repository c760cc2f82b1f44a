// Stand-in for the real tuning server, a separate program that is not to be had: it hosts the
// tuning service (DppaService.cs) on this machine so that Connect to localhost has a server.
using Intel.Cysafen.Dppa.Contract;
using System;
using System.ServiceModel;

namespace Intel.Cysafen.Dppa.Service
{
    public class ServiceMain : IDisposable
    {
        internal const int Port = 58888;

        private ServiceHost _host;

        /// <summary>
        /// False when the service cannot be hosted, for instance when the port is taken.
        /// </summary>
        public bool StartService()
        {
            try
            {
                _host = new ServiceHost(new DppaService());
                _host.AddServiceEndpoint(typeof(IDppaService), DppaServiceBinding.Create(), DppaServiceBinding.Address("localhost", Port));
                _host.Open();
                return true;
            }
            catch (Exception)
            {
                _host?.Abort();
                _host = null;
                return false;
            }
        }

        public void StopService()
        {
            _host?.Close();
        }

        public void Dispose()
        {
            _host?.Abort();
            _host = null;
        }
    }
}
