// Stand-in for the page's WebSocket (the WebGL build's browser socket). Written later.
