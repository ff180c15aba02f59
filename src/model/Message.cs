/*
 * Message classes tagged with a Mode value, which lets a receiver tell a parameter request, its
 * result, a log-puller parameter request and an execution-time update apart. SyncParameters adds a
 * stereotype, a tag name and value, an object ID, a queue name, a routing key, a product name and
 * source/target stereotype pairs. SyncConfiguration describes one element and its attribute and
 * tag-value connections, each linking a source Port to a target Port.
 */
using System.Collections.Generic;

namespace ERA.model {
    public class Message {
        public enum Mode {
	        GET_PARAMETERS,
	        GET_PARAMETERS_RESULT,
            GET_PARAMETERS_LOGPULLER,
	        SET_EXECUTION_TIME
        }

        /// <summary>
        /// Defaults to GET_PARAMETERS, the first enum value, unless it is set.
        /// </summary>
        public Mode MessageType { get; set; }
    }

    public class SyncParameters : Message {
        public class PortRule {
            public string StereotypeSource { get; set; }
            public string StereotypeTarget { get; set; }
        }
        public string Stereotype { get; set; }
        public string TagName { get; set; }
        public string TagValue { get; set; }
        public string RoutingKey { get; set; }
        public int ObjectID { get; set; }
        public string QueueName { get; set; }
        public string ProductName { get; set; }
        public List<PortRule> PortRules { get; set; }
    }

    public class SyncConfiguration: Message {
        public string Guid { get; set; }
        public int ObjectID { get; set; }
        public string Stereotype { get; set; }
        public Dictionary<string, string> TagValues { get; set; }

        public List<Connection> AttributeConnections {get; set;}
        public List<Connection> TagValueConnections { get; set; }

        public class Connection {
            public Port Source {get; set;}
            public Port Target {get; set;}
        }
        public class Port{
            public string Name { get; set; }
            public string Guid { get; set; }
            public int ObjectID { get; set; }
            public string Stereotype { get; set; }
            public Dictionary<string, string> TagValues { get; set; }
        }
    }
}
