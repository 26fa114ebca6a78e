/*
 * Repository for Counter entities that adds nothing beyond inherited EntityRepository members.
 */
using Brinevex.Data;
using DataMigration.Shared.Models;

namespace Brinevex.Networking.Data
{
    public class MigrationCounterRepository : EntityRepository<Counter>
    {

    }
}
