/*
 * Creates a client channel for contract T over net.tcp without security, and makes each
 * operation's serializer also accept the types named by that operation's [ServiceKnownType]
 * attributes. Address and KnownTypes are static so that a host of T can share the same address and
 * serializer setup; both must be applied before the channel or host is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery {
    // Opens the channel to the Kactus application server listening on host servidor, port puerto.
    public class ServiceWrapper<T> {

        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto) {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), Address(servidor, puerto));
            KnownTypes(factory.Endpoint.Contract);
            Channel = factory.CreateChannel();
        }

        public static string Address(string servidor, string puerto) {
            return "net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name;
        }

        // Mono drops an operation's [ServiceKnownType] types: each operation's serializer is given them here.
        public static void KnownTypes(ContractDescription contract) {
            foreach (OperationDescription operation in contract.Operations) {
                // Removing the default first leaves the operation with one serializer behavior,
                // the subclass below.
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesBehavior(operation));
            }
        }

        private class KnownTypesBehavior : DataContractSerializerOperationBehavior {

            private readonly Type[] types;

            public KnownTypesBehavior(OperationDescription operation) : base(operation) {
                types = operation.SyncMethod.GetCustomAttributes<ServiceKnownTypeAttribute>().Select(a => a.Type).ToArray();
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes) {
                // Appends the operation's own known types to those passed in, for each serializer
                // it creates.
                return base.CreateSerializer(type, name, ns, knownTypes.Concat(types).ToList());
            }
        }
    }
}
