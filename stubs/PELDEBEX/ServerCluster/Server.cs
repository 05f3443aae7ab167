// Stand-in for the server the client talks to (not the real server): in-process and in memory,
// filled from one XML data file of entities, relations, stages and types, currencies and
// opportunities. Changes live as long as the process.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.ServerCluster.Common
{
  public class ServerData
  {
    public List<EntityRecord> Entities { get; set; }
    public List<EntityRelation> EntityRelations { get; set; }
    public List<OpportunityProperty> Properties { get; set; }
    public List<Currency> Currencies { get; set; }
    public List<Opportunity.Opportunity> Opportunities { get; set; }
    public List<ItemRelation> ItemRelations { get; set; }
  }

  public class Server
  {
    public Server(ServerData data)
    {
      Data = data;
      EntityDB = new EntityDB(data);
      EntityRelationDB = new EntityRelationDB(data);
      CurrencyDB = new CurrencyDB(data);
      OpportunityPropertyDB = new OpportunityPropertyDB(data);
      OpportunityDB = new OpportunityDB(data);
      ItemRelationDB = new ItemRelationDB(this);
    }

    public ServerData Data { get; private set; }
    public EntityDB EntityDB { get; private set; }
    public EntityRelationDB EntityRelationDB { get; private set; }
    public CurrencyDB CurrencyDB { get; private set; }
    public OpportunityPropertyDB OpportunityPropertyDB { get; private set; }
    public OpportunityDB OpportunityDB { get; private set; }
    public ItemRelationDB ItemRelationDB { get; private set; }

    public static Server Load(string dataFile)
    {
      using (var stream = File.OpenRead(dataFile))
        return new Server((ServerData)new XmlSerializer(typeof(ServerData)).Deserialize(stream));
    }
  }
}
