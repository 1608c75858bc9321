[
  {
    "id": 1,
    "title": "Welcome to the sample",
    "image": "https://game-portal.example/images/news.png",
    "author": "Sample",
    "summary": "Sample news item 1.",
    "date": "12:00:00 2026-12-11"
  },
  {
    "id": 2,
    "title": "Server maintenance",
    "image": "https://game-portal.example/images/news.png",
    "author": "Sample",
    "summary": "Sample news item 2.",
    "date": "12:00:00 2026-12-12"
  },
  {
    "id": 3,
    "title": "New build available",
    "image": "https://game-portal.example/images/news.png",
    "author": "Sample",
    "summary": "Sample news item 3.",
    "date": "12:00:00 2026-12-13"
  },
  {
    "id": 4,
    "title": "Community event",
    "image": "https://game-portal.example/images/news.png",
    "author": "Sample",
    "summary": "Sample news item 4.",
    "date": "12:00:00 2026-12-14"
  }
]
