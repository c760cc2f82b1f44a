/*
 * Defines the WCF contract between the client and the tuning service, together with the binding
 * and address that both sides build the same way. RegisterMachine returns the Session whose id the
 * later session-scoped calls take, always paired with the machine id. Operations marked with
 * FaultContract can fail with a FaultException carrying a DppaServiceError, which arrives as a
 * typed fault rather than as a lost connection.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace Intel.Cysafen.Dppa.Contract
{
    /// <summary>
    /// The tuning service. Results and tests are looked up by their own id together with the
    /// machine that owns them.
    /// </summary>
    [ServiceContract]
    public interface IDppaService
    {
        [OperationContract]
        DppaServiceStatus QueryServiceStatus();

        [OperationContract]
        Session[] QuerySessions(string machineId, bool onlyOpen);

        [OperationContract]
        void CloseSession(int sessionId, string machineId);

        /// <summary>
        /// Sends the machine's description, project details and current settings; the returned
        /// Session holds the id that the calls below take.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DppaServiceError))]
        Session RegisterMachine(SystemData systemData, string cpuId, string machineId, string customer, string project, string formFactor, string sampleStage, SystemSetting systemSetting, double thermalCoolingCapability);

        [OperationContract]
        SystemInformation QuerySystemInformation(int sessionId, string machineId);

        [OperationContract]
        CinebenchOverview[] QueryCinebenchOverview(int sessionId, string machineId);

        [OperationContract]
        Overview3DMark11[] QueryOverview3DMark11(int sessionId, string machineId);

        [OperationContract]
        CinebenchResult QueryCinebenchResult(int id, string machineId);

        [OperationContract]
        Result3DMark11 Query3DMark11Result(int id, string machineId);

        /// <summary>
        /// The whole file travels as bytes in one message, which is what the raised quotas of the
        /// binding allow.
        /// </summary>
        [OperationContract]
        void UploadCinebenchResult(byte[] file, int sessionId, string machineId, SystemSetting systemSetting);

        [OperationContract]
        void Upload3DMark11Result(byte[] file, int sessionId, string machineId, SystemSetting systemSetting);

        [OperationContract]
        [FaultContract(typeof(DppaServiceError))]
        ThermalTestSetting GetThermalTestSuggestion(int sessionId, string machineId, string participant, double temperature, double precision, double maxPl1Range, bool fastMode);

        /// <summary>
        /// Takes the same temperature, precision and PL1 range as GetThermalTestSuggestion, without
        /// a participant or fast mode.
        /// </summary>
        [OperationContract]
        double GetTotalThermalTestProgress(int sessionId, string machineId, double temperature, double precision, double maxPl1Range);

        [OperationContract]
        [FaultContract(typeof(DppaServiceError))]
        ThermalTest UploadThermalTest(byte[] file, int sessionId, string machineId, SystemSetting systemSetting, int skinChannel, int ambientChannel, double temperature, int idleSecond, int workloadSecond);

        [OperationContract]
        ThermalTestOverview[] QueryThermalTestOverview(int sessionId, string machineId);

        [OperationContract]
        ThermalTest QueryThermalTest(int id, string machineId);

        [OperationContract]
        [FaultContract(typeof(DppaServiceError))]
        DptfSetting CalculateDptfParameters(int sessionId, string machineId, string participant, double temperature, double stepSize, bool useAvailableData);
    }

    /// <summary>
    /// The binding and address that the client and the server share. The quotas are raised so
    /// that thermal logs of hours fit in one message.
    /// </summary>
    public static class DppaServiceBinding
    {
        /// <summary>
        /// In buffered transfer mode WCF requires MaxBufferSize to equal MaxReceivedMessageSize, so
        /// both are set to int.MaxValue together; each message is held whole in memory.
        /// </summary>
        public static Binding Create()
        {
            return new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max
            };
        }

        public static Uri Address(string host, int port)
        {
            return new Uri(string.Format("http://{0}:{1}/DppaService", host, port));
        }
    }
}
