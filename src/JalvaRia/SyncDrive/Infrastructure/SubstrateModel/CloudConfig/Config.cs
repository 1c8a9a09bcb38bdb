using System.Xml;
using System.ServiceModel;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
	public class Config : ConfigItem
	{

		public Config(ref XmlDocument doc)
		{
			var nodes = doc.SelectNodes( "/" + SNCConfig.CONFIG_NAME + "/*");
			if( nodes!= null){
				this.Parse( nodes);
			}
		}

		public Config( XmlNodeList nodes) {
			this.Parse( nodes);
		}

		private void Parse( XmlNodeList nodes) {
			foreach (XmlNode node in nodes)
			{
				//E521673 is this is a null node so it will be skippted 
				// if there are leaf nodes than it will be constructed recusively
				if (node.HasChildNodes && (node.FirstChild.NodeType != XmlNodeType.Text)) {
					this._data.Add( node.Name, new Config(node.ChildNodes));
				} else if (node.FirstChild != null) {
 					this._data.Add( node.Name, node.FirstChild.Value.ToString());
				}
			}
		}
	}
}
