[
  {
    "login": {
      "auth": "Online",
      "queue": "Online"
    },
    "game": {
      "world": "Online",
      "chat": "Offline"
    }
  }
]
