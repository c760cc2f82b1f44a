/*
 * Wraps a WCF channel to IDppaService, built from the shared binding and address, and routes every
 * operation through a single Call helper. Call marks the client connected after the first success
 * and replaces a faulted channel. On a communication or timeout failure after that first success,
 * it also runs the disconnect handler before rethrowing. Void operations wrap their call in a
 * lambda that returns true so they fit the same generic helper.
 */
using Intel.Cysafen.Dppa.Contract;
using System;
using System.ServiceModel;

namespace Intel.Cysafen.Dppa.Client
{
    /// <summary>
    /// Forwards each call to the tuning server. A server that was never reached gives the
    /// caller its exception only; once a call has gone through, a lost connection also calls the
    /// disconnect handler before the exception goes on to the caller.
    /// </summary>
    internal class ServiceClient
    {
        /// <summary>
        /// Kept so that a fresh channel can be created whenever the current one faults.
        /// </summary>
        private readonly ChannelFactory<IDppaService> _factory;
        private readonly DisconnectHandler _disconnectHandler;
        private IDppaService _channel;
        /// <summary>
        /// Set after the first successful call and never cleared, so every later communication
        /// failure also runs the disconnect handler.
        /// </summary>
        private bool _connected = false;

        internal ServiceClient(string address, int port, DisconnectHandler disconnectHandler)
        {
            _factory = new ChannelFactory<IDppaService>(DppaServiceBinding.Create(), new EndpointAddress(DppaServiceBinding.Address(address, port)));
            // CreateChannel does not contact the server; the first call opens the connection, so
            // an unreachable server shows up only at that call.
            _channel = _factory.CreateChannel();
            _disconnectHandler = disconnectHandler;
        }

        private T Call<T>(Func<IDppaService, T> call)
        {
            // FaultException derives from CommunicationException, so the filter below excludes it
            // first: a fault reported by the service is an answer, and it passes to the caller
            // without replacing the channel or calling the handler.
            try
            {
                // Set only after the call returns, so a call that throws never counts as a
                // successful connection.
                T result = call(_channel);
                _connected = true;
                return result;
            }
            catch (Exception e) when (!(e is FaultException) && (e is CommunicationException || e is TimeoutException))
            {
                // A faulted channel takes no more calls, so the next call gets a new one.
                if (((ICommunicationObject)_channel).State == CommunicationState.Faulted)
                    _channel = _factory.CreateChannel();
                // Example: with the server down from the start, the exception leaves _connected
                // false and reaches the caller alone; after one successful QueryServiceStatus, the
                // same failure also runs the handler.
                if (_connected)
                    _disconnectHandler();
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        internal DppaServiceStatus QueryServiceStatus()
        {
            return Call(c => c.QueryServiceStatus());
        }

        internal Session[] QuerySessions(string machineId, bool onlyOpen)
        {
            return Call(c => c.QuerySessions(machineId, onlyOpen));
        }

        internal void CloseSession(int sessionId, string machineId)
        {
            // The dummy true lets a void operation pass through Call's Func<IDppaService, T>.
            Call(c => { c.CloseSession(sessionId, machineId); return true; });
        }

        internal Session RegisterMachine(SystemData systemData, string cpuId, string machineId, string customer, string project, string formFactor, string sampleStage, SystemSetting systemSetting, double thermalCoolingCapability)
        {
            return Call(c => c.RegisterMachine(systemData, cpuId, machineId, customer, project, formFactor, sampleStage, systemSetting, thermalCoolingCapability));
        }

        internal SystemInformation QuerySystemInformation(int sessionId, string machineId)
        {
            return Call(c => c.QuerySystemInformation(sessionId, machineId));
        }

        internal CinebenchOverview[] QueryCinebenchOverview(int sessionId, string machineId)
        {
            return Call(c => c.QueryCinebenchOverview(sessionId, machineId));
        }

        internal Overview3DMark11[] QueryOverview3DMark11(int sessionId, string machineId)
        {
            return Call(c => c.QueryOverview3DMark11(sessionId, machineId));
        }

        internal CinebenchResult QueryCinebenchResult(int id, string machineId)
        {
            return Call(c => c.QueryCinebenchResult(id, machineId));
        }

        internal Result3DMark11 Query3DMark11Result(int id, string machineId)
        {
            return Call(c => c.Query3DMark11Result(id, machineId));
        }

        internal void UploadCinebenchResult(byte[] file, int sessionId, string machineId, SystemSetting systemSetting)
        {
            Call(c => { c.UploadCinebenchResult(file, sessionId, machineId, systemSetting); return true; });
        }

        internal void Upload3DMark11Result(byte[] file, int sessionId, string machineId, SystemSetting systemSetting)
        {
            Call(c => { c.Upload3DMark11Result(file, sessionId, machineId, systemSetting); return true; });
        }

        internal ThermalTestSetting GetThermalTestSuggestion(int sessionId, string machineId, string participant, double temperature, double precision, double maxPl1Range, bool fastMode)
        {
            return Call(c => c.GetThermalTestSuggestion(sessionId, machineId, participant, temperature, precision, maxPl1Range, fastMode));
        }

        internal double GetTotalThermalTestProgress(int sessionId, string machineId, double temperature, double precision, double maxPl1Range)
        {
            return Call(c => c.GetTotalThermalTestProgress(sessionId, machineId, temperature, precision, maxPl1Range));
        }

        internal ThermalTest UploadThermalTest(byte[] file, int sessionId, string machineId, SystemSetting systemSetting, int skinChannel, int ambientChannel, double temperature, int idleSecond, int workloadSecond)
        {
            return Call(c => c.UploadThermalTest(file, sessionId, machineId, systemSetting, skinChannel, ambientChannel, temperature, idleSecond, workloadSecond));
        }

        internal ThermalTestOverview[] QueryThermalTestOverview(int sessionId, string machineId)
        {
            return Call(c => c.QueryThermalTestOverview(sessionId, machineId));
        }

        internal ThermalTest QueryThermalTest(int id, string machineId)
        {
            return Call(c => c.QueryThermalTest(id, machineId));
        }

        internal DptfSetting CalculateDptfParameters(int sessionId, string machineId, string participant, double temperature, double stepSize, bool useAvailableData)
        {
            return Call(c => c.CalculateDptfParameters(sessionId, machineId, participant, temperature, stepSize, useAvailableData));
        }
    }
}
