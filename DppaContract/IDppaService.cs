/*
 * Joins IDppaBasicService and IDppaPControlService into the single contract that clients open.
 */
using System.ServiceModel;

namespace Intel.Cysafen.Dppa.Contract
{
    [ServiceContract]
    public interface IDppaService : IDppaBasicService, IDppaPControlService
    {
    }
}
