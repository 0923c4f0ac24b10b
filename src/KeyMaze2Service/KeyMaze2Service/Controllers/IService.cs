/*
 * Declares the WCF contracts the service exposes. One is a web GET endpoint that returns the
 * Silverlight cross-domain policy as a raw stream. The other is an RPC contract for reading,
 * inserting, updating and deleting performances, sports, places, sub-places and performance types,
 * plus version, error reporting and database selection. Only operations marked with FaultContract
 * declare ExceptionFault as a typed fault, so the others report failure through their bool result
 * or an undeclared fault.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using KeyMaze2Service.Logs;
using KeyMaze2Service.Model;
using System.ServiceModel.Activation;

namespace KeyMaze2Service
{
    [ServiceContract]
    public interface IClientAccessPolicy
    {
        /// <summary>
        /// Returning Stream sends the policy XML as is, outside a message envelope, and the fixed
        /// UriTemplate matches the path Silverlight requests the policy from.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = @"/clientaccesspolicy.xml")]
        Stream GetSilverlightPolicy();
    }

    [ServiceContract ]
    public interface IService
    {
        [OperationContract]
        double getQueryCount(string query);
                                                
        /// <summary>
        /// A declared fault reaches the client as FaultException&lt;ExceptionFault&gt; carrying its
        /// Message; without the attribute that detail is not part of the contract.
        /// </summary>
        [FaultContract(typeof(ExceptionFault))]
        [OperationContract]
        Performance getPerformance(int key);

        [FaultContract(typeof(ExceptionFault))]
        [OperationContract]
        String getPortCOMName();

        [FaultContract(typeof(ExceptionFault))]
        [OperationContract]
        List<Performance> getPerformances();

        [OperationContract]
        bool InsertPerformance(Performance performance);

        [OperationContract]
        bool UpdatePerformance(Performance performance);

        [OperationContract]
        bool DeletePerformance(int key);

        [OperationContract]
        List<Sport> getSports();

        [OperationContract]
        bool InsertSport(Sport sport);

        [OperationContract]
        bool UpdateSport(Sport sport);

        /// <summary>
        /// Of the delete operations, only this one declares ExceptionFault.
        /// </summary>
        [FaultContract(typeof(ExceptionFault))]
        [OperationContract]
        bool DeleteSport(int key);

        [OperationContract]
        List<Lieu> getLieux();

        [OperationContract]
        bool InsertLieu(Lieu lieu);

        [OperationContract]
        bool UpdateLieu(Lieu lieu);

        [OperationContract]
        bool DeleteLieu(int key);

        [OperationContract]
        List<SousLieu> getSousLieux();

        [OperationContract]
        bool InsertSousLieu(SousLieu sousLieu);

        [OperationContract]
        bool UpdateSousLieu(SousLieu sousLieu);

        [OperationContract]
        bool DeleteSousLieu(int key);

        [OperationContract]
        List<TypePerformance> getTypePerformance();

        [OperationContract]
        bool InsertTypePerformance(TypePerformance typePerformance);

        [OperationContract]
        bool UpdateTypePerformance(TypePerformance typePerformance);

        [OperationContract]
        bool DeleteTypePerformance(int key);

        [FaultContract(typeof(ExceptionFault))]
        [OperationContract]
        String getMontrePerformances(string typeMontre, bool getWP, bool debugMode);

        [OperationContract]
        int getProgressMontrePerformances();

        [OperationContract]
        string getVersion();

        [OperationContract]
        void SendReportError(string function, string message, string stackTrace, string attachment);

        [OperationContract]
        string getDataBase();

        [OperationContract]
        void selectDataBase(string bddName);
    }
}
