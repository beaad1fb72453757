function getNode(nodeID) {
	var json = getNodeInternal(nodeID);
	if (!json) {
		return null;
	}
	return JSON.parse(json);
}

function saveNode(node) {
	return saveNodeInternal(JSON.stringify(node));
}
